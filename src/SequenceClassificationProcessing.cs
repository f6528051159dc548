using PerseusApi.Document;
using PerseusApi.Generic;
using PerseusApi.Matrix;
using BaseLibS.Api.Generic;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Param;
using NumPluginBase;
using NumPluginBase.Classification;
using NumPluginBase.Regression;
using PerseusPluginLib;
using PerseusPluginLib.Utils;
using Utils;

namespace PluginLearning
{
    /// <summary>
    /// Matrix step listed under "Learning" that offers sequence classification; it is shown only in
    /// builds where BuildType.publicVersion is false.
    /// </summary>
    public class SequenceClassificationProcessing : IMatrixProcessing
    {
        public string Name
        {
            get { return "Sequence classification (cross-validation and prediction)"; }
        }

        public string Description
        {
            get { return ""; }
        }

        public float DisplayRank => 21;

        /// <summary>
        /// Hidden from public builds, in the same way as the two sequence regression steps.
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
        /// Declares no supplementary table, as the empty ProcessData below makes none;
        /// HelpSupplTables must hold one entry per declared table.
        /// </summary>
        public int NumSupplTables
        {
            get { return 0; }
        }
        public string[] HelpSupplTables
        {
            get { return new string[0]; }
        }
        public int NumDocuments
        {
            get { return 0; }
        }
        public string[] HelpDocuments
        {
            get { return new[] {""}; }
        }

        /// <summary>
        /// The body is empty, so the input matrix is left unchanged and supplTables and documents
        /// are not assigned.
        /// </summary>
        public void ProcessData(IMatrixData mdata, Parameters param, ref IMatrixData[] supplTables, 
            ref IDocumentData[] documents, ProcessInfo processInfo)
        {
        }


        /// <summary>
        /// Returns an empty parameter set.
        /// </summary>
        public Parameters GetParameters(IMatrixData mdata, ref string errString)
        {
            return new Parameters();
        }
    }
}
