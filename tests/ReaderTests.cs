/*
 * Checks the mzXML reader both as the host finds it through MEF and directly, on scans built in
 * memory. FindExport composes only the assembly holding SharedReader, and the tests cast the
 * export's value to IRawDataReader and open a file with CreateTraceReader. InlineReader wraps scan
 * elements in mzXML and msRun and hands them to MzxmlMsAndMsmsReader as a UTF-8 stream, so single
 * parsing rules can be tried without a file. Describe turns each returned scan into one line that
 * is compared with an expected string, and a null from TryNextTrace marks the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Nonlinear.RawDataReader.Interfaces;
using Xunit;

namespace MzXmlReader.Tests
{
    public class ReaderTests
    {
        private const string LcmsContract = "Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod";
        /// <summary>
        /// The sample file is looked for next to the test assembly.
        /// </summary>
        private static readonly string samplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.mzXML");

        private static Lazy<object, IDictionary<string, object>> FindExport(string contract)
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(SharedReader).Assembly));
            // Single fails the test when a contract has no export or more than one.
            return container.GetExports<object, IDictionary<string, object>>(contract).Single();
        }

        private static string Describe(ISingleBinScanData scan)
        {
            var d = scan.Description;
            var peaks = scan.Masses.Select((mass, i) => mass + "=" + scan.Intensities[i]);
            // Fields are scan number, retention time in seconds, precursor m/z, centroid state,
            // polarity, then mass=intensity pairs, e.g. 1 60.5 NaN Profiled Positive 100.5=1000
            // 200.25=50; a scan with no precursor shows NaN.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}",
                d.ScanNumber, d.RetentionTime.TotalSeconds, d.PrecursorMz, d.ProfiledOrCentroided, d.Polarity, string.Join(" ", peaks));
        }

        private static MzxmlMsAndMsmsReader InlineReader(string scans)
        {
            var xml = "<mzXML><msRun>" + scans + "</msRun></mzXML>";
            return new MzxmlMsAndMsmsReader(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        [Theory]
        [InlineData(LcmsContract, "BA2972F0-2E60-4a2d-898F-2DF264BAABC6")]
        [InlineData("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod", "96345AEC-1F35-4156-A55F-87769711803B")]
        public void EachContractExportsTheReader(string contract, string methodIdentifier)
        {
            // Both contracts must share name and filter and differ only in MethodIdentifier.
            var export = FindExport(contract);

            Assert.Equal("mzXML files", export.Metadata["Name"]);
            Assert.Equal(methodIdentifier, export.Metadata["MethodIdentifier"]);
            Assert.Equal("mzXML files (*.mzxml)|*.mzxml", ((IRawDataReader)export.Value).OpenFileFilter);
        }

        [Fact]
        public void TheSampleGivesItsScansInOrderWithoutTheSimScan()
        {
            // Scan 3 never comes back: the test's name calls it a SIM scan, which the reader
            // skips.
            var reader = ((IRawDataReader)FindExport(LcmsContract).Value).CreateTraceReader(samplePath, null);

            Assert.Equal("1 60.5 NaN Profiled Positive 100.5=1000 200.25=50", Describe(reader.TryNextTrace()));
            Assert.Equal("2 61 445.12 NotFound Positive 150.125=300 445.0625=20", Describe(reader.TryNextTrace()));
            Assert.Equal("4 63.25 NaN Centroided Negative 300.75=12.5", Describe(reader.TryNextTrace()));
            Assert.Null(reader.TryNextTrace());
        }

        [Fact]
        public void AnIncorrectlyFormattedFileIsReported()
        {
            var path = Path.GetTempFileName();
            // The scan number x is not an integer; the failure shows on the first TryNextTrace,
            // not when the reader is created.
            File.WriteAllText(path, "<mzXML><msRun><scan num=\"x\" msLevel=\"1\" retentionTime=\"PT1S\"/></msRun></mzXML>");
            var reader = ((IRawDataReader)FindExport(LcmsContract).Value).CreateTraceReader(path, null);

            var ex = Assert.Throws<InvalidOperationException>(() => reader.TryNextTrace());
            Assert.Equal("The file is incorrectly formatted", ex.Message);
        }

        [Fact]
        public void CentroidedIsNeverResetAndAMissingAttributeKeepsTheState()
        {
            // A 0 never turns Centroided back to Profiled, a missing attribute (null) keeps the
            // state, and 1 or true give Centroided.
            Assert.Equal(ProfiledOrCentroided.Centroided, MzxmlMsAndMsmsReader.CheckCentroidedAttribute("0", ProfiledOrCentroided.Centroided));
            Assert.Equal(ProfiledOrCentroided.Profiled, MzxmlMsAndMsmsReader.CheckCentroidedAttribute(null, ProfiledOrCentroided.Profiled));
            Assert.Equal(ProfiledOrCentroided.Profiled, MzxmlMsAndMsmsReader.CheckCentroidedAttribute("0", ProfiledOrCentroided.NotFound));
            Assert.Equal(ProfiledOrCentroided.Centroided, MzxmlMsAndMsmsReader.CheckCentroidedAttribute("1", ProfiledOrCentroided.Profiled));
            Assert.Equal(ProfiledOrCentroided.Centroided, MzxmlMsAndMsmsReader.CheckCentroidedAttribute("true", ProfiledOrCentroided.NotFound));
        }

        /// <summary>
        /// Scan 1 is skipped in each case (a ZOOM or calibration scan type, msLevel 3, zero peaks
        /// or precision 16), so the first trace is scan 2.
        /// </summary>
        [Theory]
        [InlineData("msLevel=\"1\" scanType=\"ZOOM\" peaksCount=\"1\"", 32)]
        [InlineData("msLevel=\"1\" scanType=\"calibration\" peaksCount=\"1\"", 32)]
        [InlineData("msLevel=\"3\" peaksCount=\"1\"", 32)]
        [InlineData("msLevel=\"1\" peaksCount=\"0\"", 32)]
        [InlineData("msLevel=\"1\" peaksCount=\"1\"", 16)]
        public void ScansThatCannotBeReadAreSkipped(string attributes, int precision)
        {
            const string peaks = "Q3oAAEDgAAA=</peaks></scan>";
            var reader = InlineReader(
                "<scan num=\"1\" retentionTime=\"PT1S\" " + attributes + "><peaks precision=\"" + precision + "\">" + peaks +
                "<scan num=\"2\" msLevel=\"1\" peaksCount=\"1\" retentionTime=\"PT2S\"><peaks precision=\"32\">" + peaks);

            // With no polarity or centroided attribute, a scan shows Invalid and NotFound.
            Assert.Equal("2 2 NaN NotFound Invalid 250=7", Describe(reader.TryNextTrace()));
            Assert.Null(reader.TryNextTrace());
        }

        [Fact]
        public void AScanTakesNothingOfTheScansBeforeIt()
        {
            // Scan 1 is a centroided SIM scan and is skipped; scan 2 still shows NotFound, and
            // scan 3 shows NaN even though scan 2 had a precursor.
            var reader = InlineReader(
                "<scan num=\"1\" msLevel=\"1\" scanType=\"SIM\" centroided=\"1\" peaksCount=\"1\" retentionTime=\"PT1S\"><peaks precision=\"32\">Q3oAAEDgAAA=</peaks></scan>" +
                "<scan num=\"2\" msLevel=\"2\" peaksCount=\"2\" retentionTime=\"PT2S\"><precursorMz>445.5</precursorMz><peaks precision=\"32\">QskAAER6AABDSEAAQkgAAA==</peaks></scan>" +
                "<scan num=\"3\" msLevel=\"1\" peaksCount=\"2\" retentionTime=\"PT3S\"><peaks precision=\"32\">Q3oAAEDgAABDlgAA</peaks></scan>");

            Assert.Equal("2 2 445.5 NotFound Invalid 100.5=1000 200.25=50", Describe(reader.TryNextTrace()));
            // The assertion expects the second peak pair of scan 3 to read as 0=0.
            Assert.Equal("3 3 NaN NotFound Invalid 250=7 0=0", Describe(reader.TryNextTrace()));
        }

        [Fact]
        public void DisposingTheReaderClosesItsStream()
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes("<mzXML/>"));

            new MzxmlMsAndMsmsReader(stream).Dispose();

            // The reader owns the stream it is given: disposing the reader disposes the stream, as
            // CanRead shows.
            Assert.False(stream.CanRead);
        }
    }
}
