/*
 * Registers a sequence regression parameter optimization entry under the "Learning" heading, shown
 * only when the build is not public. GetParameters returns an empty Parameters set, so the dialog
 * has no fields and GetMaxThreads always falls back to one thread. ProcessData has an empty body,
 * so it leaves the matrix and the ref arrays as they are. No supplementary tables or documents are
 * declared.
 */
using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using BaseLibS.Api.Generic;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Num.Vector;
using NumPluginBase;
using NumPluginBase.Regression;
using PerseusPluginLib;
using PerseusPluginLib.Utils;
using Utils;

namespace PluginLearning
{
    public class SequenceRegressionParameterOptimization : IMatrixProcessing
    {
        public string Name
        {
            get { return "Sequence regression parameter optimization"; }
        }

        public string Description
        {
            get { return ""; }
        }

        public float DisplayRank => 32;

        /// <summary>
        /// The entry is hidden whenever BuildType.publicVersion is true.
        /// </summary>
        public bool IsActive => !BuildType.publicVersion;

        /// <summary>
        /// Looks the parameter up by its title, so this string must match the thread-count
        /// parameter's title exactly. A dialog without it, such as the empty one below, gives one
        /// thread.
        /// </summary>
        public int GetMaxThreads(Parameters parameters)
        {
            return parameters.GetParam<int>("Number of threads")?.Value ?? 1;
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
        /// <summary>
        /// Both HelpSupplTables and HelpDocuments return empty arrays, which keeps their lengths in
        /// step with the zero counts declared beside them.
        /// </summary>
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

        /// <summary>
        /// The empty body leaves mdata unchanged and does not assign supplTables or documents.
        /// </summary>
        public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables, 
            ref IDocumentData[] documents, ProcessInfo processInfo)
        {
        }

        /// <summary>
        /// This empty set has no thread-count parameter, so GetMaxThreads gives 1 for anything
        /// built here.
        /// </summary>
        public Parameters GetParameters(IMatrixData mdata, ref string errString)
        {
            return new Parameters();
        }
    }
}
