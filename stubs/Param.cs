// Stands in for the maker's parameter classes, from which the host builds an activity's dialog.
// There are no controls here: a value is set through Value or, as text, through StringValue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BaseLibS.Param {
	public abstract class Parameter {
		protected Parameter(string name) {
			Name = name;
		}

		public string Name { get; }
		public string Help { get; set; }
		public bool Visible { get; set; } = true;

		/// <summary>The value as text, in the invariant culture.</summary>
		public abstract string StringValue { get; set; }

		/// <summary>Raised whenever the value is set.</summary>
		public event Action ValueChanged;

		protected void OnValueChanged() {
			ValueChanged?.Invoke();
		}

		/// <summary>There is no control to update.</summary>
		public void UpdateControlFromValue() {
		}
	}

	public abstract class Parameter<T> : Parameter {
		private T value;

		protected Parameter(string name, T value) : base(name) {
			this.value = value;
		}

		public virtual T Value {
			get => value;
			set {
				this.value = value;
				OnValueChanged();
			}
		}
	}

	public interface IParameterWithSubParams {
		Parameters GetSubParameters();
	}

	public abstract class ParameterWithSubParams<T> : Parameter<T>, IParameterWithSubParams {
		protected ParameterWithSubParams(string name, T value) : base(name, value) {
		}

		public int ParamNameWidth { get; set; }
		public int TotalWidth { get; set; }
		public abstract Parameters GetSubParameters();
	}

	internal static class Choice {
		public static string Get(IList<string> values, int index) {
			return index < 0 ? "" : values[index];
		}

		public static int Find(IList<string> values, string item) {
			int index = values.IndexOf(item);
			if (index < 0) {
				throw new ArgumentException($"'{item}' is none of: {string.Join(", ", values)}");
			}
			return index;
		}
	}

	/// <summary>Value is the index of the chosen item, -1 while Values is empty.</summary>
	public class SingleChoiceParam : Parameter<int> {
		public SingleChoiceParam(string name) : base(name, 0) {
		}

		public IList<string> Values { get; set; } = new string[0];

		public override int Value {
			get => Values.Count == 0 ? -1 : base.Value;
			set => base.Value = value;
		}

		public override string StringValue {
			get => Choice.Get(Values, Value);
			set => Value = Choice.Find(Values, value);
		}
	}

	/// <summary>One list of sub-parameters an item; those of the chosen item are current.</summary>
	public class SingleChoiceWithSubParams : ParameterWithSubParams<int> {
		public SingleChoiceWithSubParams(string name) : base(name, 0) {
		}

		public IList<string> Values { get; set; } = new string[0];
		public IList<Parameters> SubParams { get; set; } = new Parameters[0];

		public override int Value {
			get => Values.Count == 0 ? -1 : base.Value;
			set => base.Value = value;
		}

		/// <summary>No control holds an uncommitted choice, so this is Value.</summary>
		public int Value2 => Value;

		public override string StringValue {
			get => Choice.Get(Values, Value);
			set => Value = Choice.Find(Values, value);
		}

		public override Parameters GetSubParameters() {
			return Value < 0 ? null : SubParams[Value];
		}
	}

	public class BoolParam : Parameter<bool> {
		public BoolParam(string name, bool value) : base(name, value) {
		}

		public override string StringValue {
			get => Value.ToString();
			set => Value = bool.Parse(value);
		}
	}

	public class BoolWithSubParams : ParameterWithSubParams<bool> {
		public BoolWithSubParams(string name, bool value = false) : base(name, value) {
		}

		public Parameters SubParamsTrue { get; set; } = new Parameters();
		public Parameters SubParamsFalse { get; set; } = new Parameters();

		public override string StringValue {
			get => Value.ToString();
			set => Value = bool.Parse(value);
		}

		public override Parameters GetSubParameters() {
			return Value ? SubParamsTrue : SubParamsFalse;
		}
	}

	public class IntParam : Parameter<int> {
		public IntParam(string name, int value) : base(name, value) {
		}

		public override string StringValue {
			get => Value.ToString(CultureInfo.InvariantCulture);
			set => Value = int.Parse(value, CultureInfo.InvariantCulture);
		}
	}

	public class DoubleParam : Parameter<double> {
		public DoubleParam(string name, double value) : base(name, value) {
		}

		public override string StringValue {
			get => Value.ToString(CultureInfo.InvariantCulture);
			set => Value = double.Parse(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Value holds the indices of the chosen items; as text they are joined by ';'.</summary>
	public class MultiChoiceParam : Parameter<int[]> {
		public MultiChoiceParam(string name) : base(name, new int[0]) {
		}

		public IList<string> Values { get; set; } = new string[0];

		public override string StringValue {
			get => string.Join(";", Value.Select(i => Values[i]));
			set => Value = value.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => Choice.Find(Values, s)).ToArray();
		}
	}

	/// <summary>A number for each key; as text "key:value;key:value".</summary>
	public class DictionaryIntValueParam : Parameter<Dictionary<string, int>> {
		private string[] keys;

		public DictionaryIntValueParam(string name, Dictionary<string, int> value, string[] keys) : base(name, value) {
			this.keys = keys;
		}

		public int DefaultValue { get; set; }

		/// <summary>Value then holds exactly these keys, each with its known value or DefaultValue.</summary>
		public string[] Keys {
			get => keys;
			set {
				keys = value;
				Value = value.ToDictionary(k => k, k => Value.TryGetValue(k, out int v) ? v : DefaultValue);
			}
		}

		public override string StringValue {
			get => string.Join(";", Value.Select(e => e.Key + ":" + e.Value.ToString(CultureInfo.InvariantCulture)));
			set => Value = value.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':'))
				.ToDictionary(e => e[0], e => int.Parse(e[1], CultureInfo.InvariantCulture));
		}
	}

	public class Parameters {
		private readonly List<Parameter> parameters;

		public Parameters(params Parameter[] parameters) : this((IEnumerable<Parameter>) parameters) {
		}

		public Parameters(IEnumerable<Parameter> parameters) {
			this.parameters = new List<Parameter>(parameters);
		}

		public int ParamNameWidth { get; private set; }
		public int TotalWidth { get; private set; }

		/// <summary>The parameter of that name in this list, else null.</summary>
		public Parameter GetParam(string name) {
			return parameters.Find(p => p.Name == name);
		}

		public Parameter<T> GetParam<T>(string name) {
			return (Parameter<T>) GetParam(name);
		}

		public ParameterWithSubParams<T> GetParamWithSubParams<T>(string name) {
			return (ParameterWithSubParams<T>) GetParam(name);
		}

		/// <summary>
		/// This list first, then, depth first, the current sub-parameters of each parameter that has
		/// them; null when absent.
		/// </summary>
		public Parameter FindParameter(string name) {
			Parameter result = GetParam(name);
			for (int i = 0; result == null && i < parameters.Count; i++) {
				if (parameters[i] is IParameterWithSubParams withSubParams) {
					result = withSubParams.GetSubParameters()?.FindParameter(name);
				}
			}
			return result;
		}

		public Parameter[] GetAllParameters() {
			return parameters.ToArray();
		}

		public void SetSizes(int nameWidth, int totalWidth) {
			ParamNameWidth = nameWidth;
			TotalWidth = totalWidth;
		}
	}
}

namespace BaseLib.Param {
	using BaseLibS.Param;

	public class SingleChoiceParamWf : SingleChoiceParam {
		public SingleChoiceParamWf(string name) : base(name) {
		}

		/// <summary>There is no control to update.</summary>
		public void UpdateControlFromValue2() {
		}
	}

	public class SingleChoiceWithSubParamsWf : SingleChoiceWithSubParams {
		public SingleChoiceWithSubParamsWf(string name) : base(name) {
		}

		/// <summary>
		/// Runs the handler whenever the value of this parameter, or of any parameter in any of its
		/// sub-parameter lists at any depth, is set, and once at once, as a dialog does when it first
		/// shows.
		/// </summary>
		public void SetValueChangedHandlerForSubParams(Action handler) {
			Subscribe(this, handler);
			handler();
		}

		private static void Subscribe(Parameter p, Action handler) {
			p.ValueChanged += handler;
			IEnumerable<Parameters> subParams = p switch {
				SingleChoiceWithSubParams s => s.SubParams,
				BoolWithSubParams b => new[] {b.SubParamsTrue, b.SubParamsFalse},
				_ => new Parameters[0]
			};
			foreach (Parameter sub in subParams.SelectMany(s => s.GetAllParameters())) {
				Subscribe(sub, handler);
			}
		}
	}
}
