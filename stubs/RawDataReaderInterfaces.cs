// Stand-in for the host's library Nonlinear.RawDataReader.Interfaces, which can't be had:
// only the members that the plug-in and the example call.
using System;
using System.Xml.Linq;

namespace Nonlinear.RawDataReader.Interfaces
{
    public enum ProfiledOrCentroided
    {
        NotFound,
        Profiled,
        Centroided,
    }

    public enum Polarity
    {
        Positive,
        Negative,
        Invalid,
    }

    public interface ITraceReader
    {
        ISingleBinScanData TryNextTrace();

        XElement GetConversionDetails();
    }

    public interface ISingleBinScanData
    {
        float[] Masses { get; }
        float[] Intensities { get; }
        ScanDescription Description { get; }
    }

    /// <summary>
    /// What the host finds on an exported reader: its open-file filter and the trace reader it opens.
    /// </summary>
    public interface IRawDataReader
    {
        string OpenFileFilter { get; }

        ITraceReader CreateTraceReader(string fileName, byte[] parameters);
    }

    public interface ILcmsDataReader : IRawDataReader
    {
    }

    public interface IMetabolomicsDataReader : IRawDataReader
    {
    }

    public class ScanDescription
    {
        public ScanDescription(TimeSpan retentionTime, int scanNumber, double percentComplete, double precursorMz,
            ProfiledOrCentroided profiledOrCentroided, Polarity polarity, int precursorCharge)
        {
            RetentionTime = retentionTime;
            ScanNumber = scanNumber;
            PercentComplete = percentComplete;
            PrecursorMz = precursorMz;
            ProfiledOrCentroided = profiledOrCentroided;
            Polarity = polarity;
        }

        public TimeSpan RetentionTime { get; }
        public int ScanNumber { get; }
        public double PercentComplete { get; }
        public double PrecursorMz { get; }
        public ProfiledOrCentroided ProfiledOrCentroided { get; }
        public Polarity Polarity { get; }
    }
}
