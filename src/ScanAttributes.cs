/*
 * Holds the values of one mzXML scan as the reader collects them from scan and precursorMz
 * elements.
 */
using System;
using Nonlinear.RawDataReader.Interfaces;

namespace MzXmlReader
{
    public enum MsLevel
    {
        Invalid = 0,
        Ms = 1,
        Msms = 2,
    }

    public class ScanAttributes
    {
        public int NumberOfPeaks { get; set; }
        public TimeSpan RetentionTime { get; set; }
        public MsLevel Level { get; set; }
        public string ScanType { get; set; }
        public double PrecursorMz { get; set; }
        public int ScanNumber { get; set; }
        public Polarity Polarity { get; set; }
        public ProfiledOrCentroided IndicatedDataType { get; set; }

        /// <summary>
        /// Level defaults to Ms until a scan element sets it.
        /// </summary>
        public ScanAttributes()
        {
            RetentionTime = TimeSpan.Zero;
            Level = MsLevel.Ms;
        }
    }
}
