/*
 * Adapts the mzXML reader to a generic file-reader base and exports it through MEF under two
 * contract names, one for each importing workflow.
 */
using System.ComponentModel.Composition;
using Nonlinear.RawDataReader.Interfaces;
using WcfRawDataReaderClient;

namespace MzXmlReader
{
    public class SharedReader : GenericFileReader<MzxmlMsAndMsmsReader>
    {
        protected override string OpenFileFilter
        {
            get { return "mzXML files (*.mzxml)|*.mzxml"; }
        }

        /// <summary>
        /// The parameters argument is unused; each call opens the named file and wraps its stream
        /// in a new reader.
        /// </summary>
        protected override MzxmlMsAndMsmsReader CreateTraceReader(string fileName, byte[] parameters)
        {
            return new MzxmlMsAndMsmsReader(OpenRead(fileName));
        }
    }

    /// <summary>
    /// Both exported classes share one display name and differ only in contract, interface and
    /// identifier.
    /// </summary>
    [ExportMetadata("Name", "mzXML files"),
    Export("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod"),
    ExportMetadata("MethodIdentifier", "BA2972F0-2E60-4a2d-898F-2DF264BAABC6")]
    public class LcmsMzXmlReader : SharedReader, ILcmsDataReader
    {
    }

    [ExportMetadata("Name", "mzXML files"),
    Export("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod"),
    ExportMetadata("MethodIdentifier", "96345AEC-1F35-4156-A55F-87769711803B")]
    public class MetabolomicsMzXmlReader : SharedReader, IMetabolomicsDataReader
    {
    }
}
