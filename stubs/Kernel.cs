// Stands in for the maker's kernel functions: linear, RBF and polynomial, with the dialog
// parameter that chooses one.
using System;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginBase.Kernel {
	public interface IKernelFunction {
		/// <summary>Whether Evaluate reads the squared norms that it is handed.</summary>
		bool UsesSquares { get; }

		double Evaluate(BaseVector x, BaseVector y, double xSquare, double ySquare);
	}

	public static class KernelFunctions {
		public static SingleChoiceWithSubParams GetKernelParameters() {
			return new SingleChoiceWithSubParams("Kernel") {
				Values = new[] {"Linear", "RBF", "Polynomial"},
				SubParams = new[] {
					new Parameters(), new Parameters(new DoubleParam("Sigma", 1)), new Parameters(new IntParam("Degree", 2))
				},
				Help = "The kernel function."
			};
		}

		public static IKernelFunction GetKernelFunction(int index, Parameters param) {
			switch (index) {
				case 0:
					return new LinearKernelFunction();
				case 1:
					return new RbfKernelFunction(param.GetParam<double>("Sigma").Value);
				default:
					return new PolynomialKernelFunction(param.GetParam<int>("Degree").Value);
			}
		}
	}

	/// <summary>x·y</summary>
	public class LinearKernelFunction : IKernelFunction {
		public bool UsesSquares => false;

		public double Evaluate(BaseVector x, BaseVector y, double xSquare, double ySquare) {
			return x.Dot(y);
		}
	}

	/// <summary>exp(-|x-y|²/(2σ²)), with |x-y|² from the squared norms.</summary>
	public class RbfKernelFunction : IKernelFunction {
		private readonly double sigma;

		public RbfKernelFunction(double sigma) {
			this.sigma = sigma;
		}

		public bool UsesSquares => true;

		public double Evaluate(BaseVector x, BaseVector y, double xSquare, double ySquare) {
			return Math.Exp(-(xSquare + ySquare - 2 * x.Dot(y)) / (2 * sigma * sigma));
		}
	}

	/// <summary>(x·y + 1)^d</summary>
	public class PolynomialKernelFunction : IKernelFunction {
		private readonly int degree;

		public PolynomialKernelFunction(int degree) {
			this.degree = degree;
		}

		public bool UsesSquares => false;

		public double Evaluate(BaseVector x, BaseVector y, double xSquare, double ySquare) {
			return Math.Pow(x.Dot(y) + 1, degree);
		}
	}
}
