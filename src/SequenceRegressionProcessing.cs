/*
 * Builds the dialog for a sequence regression entry from the current matrix's column names. String
 * columns supply the sequence and modification choices, numeric columns supply the metadata and
 * output choices, and category columns supply the metadata and sub-class choices. The dialog also
 * holds a regression method with per-method settings, the cross-validation and prediction toggles,
 * and a thread count. GetMaxThreads reads the thread count back from the Parameters that
 * GetParameters returns. ProcessData has an empty body, so none of these choices are used in this
 * class.
 */
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using BaseLibS.Api.Generic;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Param;
using NumPluginBase;
using NumPluginBase.Regression;
using PerseusPluginLib;
using PerseusPluginLib.Utils;
using Utils;

namespace PluginLearning
{
    public class SequenceRegressionProcessing : IMatrixProcessing
    {
        public string Name
        {
            get { return "Sequence regression (cross-validation and prediction)"; }
        }

        public string Description
        {
            get { return ""; }
        }

        public float DisplayRank => 31;

        public bool IsActive => !BuildType.publicVersion;

        public int GetMaxThreads(Parameters parameters)
        {
            // The Parameters must contain a parameter titled exactly "Number of threads", because
            // this lookup has no fallback when the title is absent. Parameters built by
            // GetParameters below include one from GetNumberOfThreadsParam.
            return parameters.GetParam<int>("Number of threads").Value;
        }

        public bool HasButton
        {
            get { return false; }
        }

        public string Url
        {
            get { return ""; }
        }

        public Bitmap2 DisplayImage
        {
            get { return null; }
        }

        public string Heading
        {
            get { return "Learning"; }
        }

        public string HelpOutput
        {
            get { return ""; }
        }
        public string[] HelpSupplTables
        {
            get { return new string[0]; }
        }
        public int NumSupplTables
        {
            get { return 0; }
        }
        public string[] HelpDocuments
        {
            get { return new string[0]; }
        }
        public int NumDocuments
        {
            get { return 0; }
        }

        public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables, 
            ref IDocumentData[] documents, ProcessInfo processInfo)
        {
        }

        public Parameters GetParameters(IMatrixData mdata, ref string errorString)
        {
            // Sequences and Modifications offer the same string columns, and each takes a single
            // column.
            var sequencesParam = new SingleChoiceParam("Sequences")
            {
                Values = mdata.StringColumnNames,
                Help = ""
            };
            var modificationsParam = new SingleChoiceParam("Modifications")
            {
                Values = mdata.StringColumnNames,
                Help = ""
            };
            // The same numeric columns are offered here and under Outputs, and more than one can
            // be chosen in each.
            var numMetaParam = new MultiChoiceParam("Numerical metadata")
            {
                Values = mdata.NumericColumnNames,
                Help = ""
            };
            var catMetaParam = new MultiChoiceParam("Categorical metadata")
            {
                Values = mdata.CategoryColumnNames,
                Help = ""
            };
            var outputsParam = new MultiChoiceParam("Outputs")
            {
                Values = mdata.NumericColumnNames,
                Help = ""
            };
            // Putting "<None>" first shifts every category column up by one index. With category
            // columns A and B, "<None>" is index 0, A is 1 and B is 2.
            var subclassesParam = new SingleChoiceParam("Sub-classes")
            {
                Values = ArrayUtils.Concat(new[] {"<None>"}, mdata.CategoryColumnNames),
                Help =
                    "An additional grouping can be specified here indicating which items should never be separated in " +
                    "cross-validation. These could for instance be technical replicates."
            };
            // Each method name is paired with the sub-parameter set at the same position, so the
            // two RegressionMethods lists must stay in the same order. The width values only set
            // the dialog layout.
            var methodParam = new SingleChoiceWithSubParams("Regression algorithm")
            {
                ParamNameWidth = 136,
                TotalWidth = 731,
                Values = RegressionMethods.GetAllNames(),
                SubParams = RegressionMethods.GetAllSubParameters(),
                Help =
                    "Method used for learning the regression function from a training set and apply it to make predictions on a test set."
            };
            // Defaults to true. The cross-validation settings appear only while this is checked.
            var crossValidateParam = new BoolWithSubParams("Cross-validate assigned items", true)
            {
                ParamNameWidth = 136,
                TotalWidth = 731,
                SubParamsTrue = new Parameters(NumPluginUtils.GetCrossValidationParam()),
                Help = "If selected, cross-validation will be performed on items for which the output value is known."
            };
            // Defaults to true. Prediction uses a model trained on every item whose output is
            // known.
            var predictUnassignedParam = new BoolParam("Predict unassigned items", true)
            {
                Help =
                    "Items of unknown output value will be predicted based on a regression model " +
                    "obtained from all items for which the output is known."
            };
            // Passes 8 to GetNumberOfThreadsParam.
            var numberOfThreadsParam = NumPluginUtils.GetNumberOfThreadsParam(8);
            
            // The dialog shows the parameters in this argument order.
            return new Parameters(
                sequencesParam, modificationsParam, numMetaParam, catMetaParam, outputsParam, subclassesParam, 
                methodParam, crossValidateParam, predictUnassignedParam, numberOfThreadsParam
            );
        }
    }
}
