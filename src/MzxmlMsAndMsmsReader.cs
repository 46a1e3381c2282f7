/*
 * Reads mzXML spectra one scan at a time from a forward-only XML reader laid over a
 * progress-tracking stream. Each TryNextTrace call moves through the elements, taking file-wide
 * centroiding from dataProcessing and per-scan values from scan and precursorMz into
 * currentScanAttributes, until it reaches a peaks element worth decoding. That element's text is
 * base64-decoded, zlib-inflated when marked, and split into interleaved big-endian mass/intensity
 * pairs that fill float arrays sized by peaksCount. The arrays and scan attributes become a
 * SingleBinScanData, and null is returned once the document ends. Calls must be sequential, since
 * the reader position, the attributes and a shared byte buffer carry over between them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Nonlinear.RawDataReader.Interfaces;
using WcfRawDataReaderClient;

namespace MzXmlReader
{
    public class MzxmlMsAndMsmsReader : ITraceReader, IDisposable
    {
        /// <summary>
        /// Bit widths the peaks precision attribute may hold; any other value causes that scan's
        /// peaks to be skipped.
        /// </summary>
        private static class Precision
        {
            public const int SingleFloat = 32;
            public const int DoubleFloat = 64;
        }

        private const int byteBufferSize = 1 * 1024 * 1024;
        /// <summary>
        /// Scratch space reused by both peak decoders for every scan; it is overwritten in place
        /// while byte-swapping, so its contents mean nothing between calls.
        /// </summary>
        private readonly byte[] buffer = new byte[byteBufferSize];
        private readonly XmlReader reader;
        private readonly ProgressStream progressStream;
        /// <summary>
        /// Replaced at the start of each ToTrace call and at each scan element, so one scan's
        /// values do not carry into the next scan.
        /// </summary>
        private ScanAttributes currentScanAttributes;
        /// <summary>
        /// File-wide centroid state set from dataProcessing elements and used as the fallback for
        /// MS1 scans that lack their own centroided attribute; it persists across calls.
        /// </summary>
        private ProfiledOrCentroided profiledOrCentroided;

        public MzxmlMsAndMsmsReader(Stream stream)
        {
            progressStream = new ProgressStream(stream);
            currentScanAttributes = new ScanAttributes();
            // Setting XmlResolver to null stops the reader from fetching external DTDs or
            // entities.
            reader = new XmlTextReader(progressStream) { XmlResolver = null };
            profiledOrCentroided = ProfiledOrCentroided.NotFound;
        }

        #region IDisposable Members

        ~MzxmlMsAndMsmsReader()
        {
            Dispose(false);
        }

        public void Dispose() 
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        public System.Xml.Linq.XElement GetConversionDetails()
        {
            return new System.Xml.Linq.XElement("conversionDetails");
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed reader is closed, and only on explicit disposal; the finalizer path
            // releases nothing.
            if (disposing) reader.Close();
        }

        /// <summary>
        /// Arrays are sized from peaksCount, not from the data, so a short stream leaves trailing
        /// zero entries and surplus pairs are ignored. Any precision other than 32 is decoded as
        /// 64-bit, which relies on the caller having checked PrecisionOK.
        /// </summary>
        private ISingleBinScanData ReadPeaks(int precision, Stream base64Reader)
        {
            var masses = new float[currentScanAttributes.NumberOfPeaks];
            var intensities = new float[currentScanAttributes.NumberOfPeaks];

            if (precision == Precision.SingleFloat)
            {
                ReadFloatPeaks(intensities, masses, base64Reader);
            }
            else
            {
                ReadDoublePeaks(intensities, masses, base64Reader);
            }

            return CreateTrace(intensities, masses, currentScanAttributes.ScanNumber, currentScanAttributes.IndicatedDataType);
        }

        private ISingleBinScanData CreateTrace(float[] intensities, float[] masses, int scanNumber, ProfiledOrCentroided indicatedDataType)
        {
            // Precursor m/z is only passed on for MS/MS scans; other scans carry NaN even if a
            // precursorMz element was read.
            var precursor = currentScanAttributes.Level == MsLevel.Msms ? currentScanAttributes.PrecursorMz : double.NaN;

            var description = new ScanDescription(
                currentScanAttributes.RetentionTime,
                scanNumber,
                progressStream.PercentComplete,
                precursor,
                indicatedDataType,
                currentScanAttributes.Polarity,
                -1
                );

            return new SingleBinScanData(masses, intensities, description);
        }

        /// <summary>
        /// Reads the decoded stream in chunks into the shared buffer and turns each complete 8-byte
        /// group into one mass then one intensity, swapping each 4-byte word from big-endian
        /// network order to host order before reinterpreting it as a float.
        /// </summary>
        private unsafe void ReadFloatPeaks(float[] intensities, float[] masses, Stream base64Reader)
        {
            var n = 0;
            var bytesInBuffer = 0;
            int bytesRead;

            do
            {
                bytesRead = base64Reader.Read(buffer, bytesInBuffer, buffer.Length - bytesInBuffer);
                bytesInBuffer += bytesRead;
                fixed (byte* data = &buffer[0])
                {
                    var i32 = (int*)data;
                    float* r32 = (float*)data;

                    // The loop needs two whole words per peak; for example with 21 bytes buffered,
                    // 21/4 is 5 words, so j takes 0 and 2 and consumes 16 bytes.
                    for (int j = 0; j + 1 < bytesInBuffer / 4 && n < masses.Length; j += 2)
                    {
                        i32[j] = IPAddress.NetworkToHostOrder(i32[j]);
                        masses[n] = r32[j];

                        i32[j + 1] = IPAddress.NetworkToHostOrder(i32[j + 1]);
                        intensities[n] = r32[j + 1];

                        n++;
                    }
                }

                // Moves the partial group to the front so the next Read appends to it; in the
                // 21-byte example the 5 bytes from offset 16 move to offset 0.
                Buffer.BlockCopy(buffer, bytesInBuffer - bytesInBuffer % 8, buffer, 0, bytesInBuffer % 8);
                bytesInBuffer %= 8;
            } while (bytesRead != 0);
        }

        /// <summary>
        /// Same scheme as ReadFloatPeaks with 8-byte words and 16-byte pairs, each double narrowed
        /// to float, so values keep only about seven significant digits.
        /// </summary>
        private unsafe void ReadDoublePeaks(float[] intensities, float[] masses, Stream base64Reader)
        {
            int n = 0;
            var bytesInBuffer = 0;
            int bytesRead;

            do
            {
                bytesRead = base64Reader.Read(buffer, bytesInBuffer, buffer.Length - bytesInBuffer);
                bytesInBuffer += bytesRead;
                fixed (byte* data = &buffer[0])
                {
                    long* i64 = (long*)data;
                    double* r64 = (double*)data;

                    for (int j = 0; j + 1 < bytesInBuffer / 8 && n < masses.Length; j += 2)
                    {
                        i64[j] = IPAddress.NetworkToHostOrder(i64[j]);
                        masses[n] = (float)r64[j];

                        i64[j + 1] = IPAddress.NetworkToHostOrder(i64[j + 1]);
                        intensities[n] = (float)r64[j + 1];

                        n++;
                    }
                }

                // For example with 40 bytes buffered, 40/8 is 5 words, pairs at j 0 and 2 use 32
                // bytes, and the remaining 8 bytes move to the front.
                Buffer.BlockCopy(buffer, bytesInBuffer - bytesInBuffer % 16, buffer, 0, bytesInBuffer % 16);
                bytesInBuffer %= 16;
            } while (bytesRead != 0);
        }

        /// <summary>
        /// Tries to read the next trace, skipping any silent scans.
        /// </summary>
        /// <returns>The next non silent scan if any,
        /// otherwise null</returns>
        public ISingleBinScanData TryNextTrace()
        {
            // Only format and XML errors are rewrapped as InvalidOperationException; other
            // exception types pass through unchanged.
            try
            {
                return ToTrace();
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("The file is incorrectly formatted", ex);
            }
            catch (XmlException ex)
            {
                throw new InvalidOperationException("The file is incorrectly formatted", ex);
            }
        }

        private ISingleBinScanData ToTrace()
        {
            currentScanAttributes = new ScanAttributes();
            // The current node is examined before the first Read, so each call continues from
            // wherever the previous call left the reader; on the first call the reader is still at
            // its initial position, which is not an element.
            do
            {
                if (reader.NodeType != XmlNodeType.Element)
                    continue;

                switch (reader.Name)
                {
                    case "dataProcessing":
                        // Only a dataProcessing value can switch the fallback to Centroided, after
                        // which it stays fixed for the rest of the file.
                        profiledOrCentroided = CheckCentroidedAttribute(reader.GetAttribute("centroided"), profiledOrCentroided);
                        break;
                    case "scan":
                        currentScanAttributes = new ScanAttributes();
                        // A missing attribute converts to 0, giving MsLevel.Invalid; levels above
                        // 2 become undefined enum values, and both fail IsValidScan so their peaks
                        // are skipped.
                        currentScanAttributes.Level = (MsLevel)Convert.ToInt32(reader.GetAttribute("msLevel"), CultureInfo.InvariantCulture);
                        currentScanAttributes.ScanType = reader.GetAttribute("scanType");
                        currentScanAttributes.NumberOfPeaks = Convert.ToInt32(reader.GetAttribute("peaksCount"), CultureInfo.InvariantCulture);
                        // Retention time is an xs:duration such as PT12.5S, parsed into a
                        // TimeSpan.
                        currentScanAttributes.RetentionTime = SoapDuration.Parse(reader.GetAttribute("retentionTime"));
                        currentScanAttributes.ScanNumber = Convert.ToInt32(reader.GetAttribute("num"), CultureInfo.InvariantCulture);
                        currentScanAttributes.Polarity = ParsePolarity(reader.GetAttribute("polarity"));

                        // MS/MS scans never receive IndicatedDataType here, so they keep the
                        // enum's default value.
                        if (currentScanAttributes.Level == MsLevel.Ms)
                        {
                            currentScanAttributes.IndicatedDataType = CheckCentroidedAttribute(reader.GetAttribute("centroided"), profiledOrCentroided);
                        }
                        break;
                    case "precursorMz":
                        // ReadString consumes the element's text and moves the reader past it.
                        currentScanAttributes.PrecursorMz = XmlConvert.ToDouble(reader.ReadString());
                        break;
                    case "peaks":
                        // A zero or missing peaksCount skips the peaks, as do SIM, zoom,
                        // calibration and unknown-level scans; the loop then carries on to the
                        // next usable scan.
                        if (currentScanAttributes.NumberOfPeaks > 0 && IsValidScan())
                        {
                            var precision = Convert.ToInt32(reader.GetAttribute("precision"), CultureInfo.InvariantCulture);

                            if (PrecisionOK(precision))
                            {
                                // Compression is checked first because it reads an attribute of
                                // the peaks element before the base64 stream starts consuming that
                                // element's content.
                                using (var peakData = PeakDataReaderStream(IsCurrentScanZlibCompressed()))
                                {
                                    return ReadPeaks(precision, peakData);
                                }
                            }
                        }

                        break;
                }
            } while (reader.Read());

            // Reached only when the reader has no further nodes.
            return null;
        }

        /// <summary>
        /// Centroided is sticky, a missing attribute keeps the prior state, and otherwise the value
        /// decides. For example prior Profiled with "1" gives Centroided, and prior NotFound with
        /// "0" gives Profiled; a value other than true, false, 1 or 0 throws FormatException.
        /// </summary>
        public static ProfiledOrCentroided CheckCentroidedAttribute(string centroidedAttributeValue, ProfiledOrCentroided currentState)
        {
            if (currentState == ProfiledOrCentroided.Centroided)
            {
                // Never reset once found centroided
                return currentState;
            }
            
            if (centroidedAttributeValue == null)
            {
                return currentState;
            }

            if (!XmlConvert.ToBoolean(centroidedAttributeValue))
            {
                return ProfiledOrCentroided.Profiled;
            }

            return ProfiledOrCentroided.Centroided;
        }

        /// <summary>
        /// Only an exact + or - is recognised; null, empty or any other text gives Invalid.
        /// </summary>
        private static Polarity ParsePolarity(string text)
        {
            if (StringComparer.Ordinal.Equals(text, "+"))
            {
                return Polarity.Positive;
            }

            if (StringComparer.Ordinal.Equals(text, "-"))
            {
                return Polarity.Negative;
            }

            return Polarity.Invalid;
        }

        private bool IsCurrentScanZlibCompressed()
        {
            var compressionType = reader.GetAttribute("compressionType");

            // Any other compressionType, or none, means the base64 payload is read as raw bytes.
            return compressionType != null && compressionType.Equals("zlib", StringComparison.OrdinalIgnoreCase);
        }

        private Stream PeakDataReaderStream(bool useZlibDecompression)
        {
            Stream peakData = new Base64ElementInputStream(reader);

            if (useZlibDecompression)
            {
                // Inflater(false) expects a zlib header, so headerless deflate data would not
                // inflate.
                peakData = new InflaterInputStream(peakData, new Inflater(false));
            }

            return peakData;
        }

        private bool IsValidScan()
        {
            // MS/MS scans are accepted whatever their scanType; MS1 scans go through the scan type
            // filter.
            return IsValidMsScan() || currentScanAttributes.Level == MsLevel.Msms;
        }

        private bool IsValidMsScan()
        {
            if (currentScanAttributes.Level != MsLevel.Ms)
            {
                return false;
            }

            // A scan with no scanType attribute is treated as a full MS1 scan.
            if (currentScanAttributes.ScanType == null)
            {
                return true;
            }

            // Upper-casing makes the comparison case-insensitive, so zoom and Zoom are rejected
            // too.
            var scanType = currentScanAttributes.ScanType.ToUpperInvariant();

            return scanType != "SIM" && scanType != "ZOOM" && scanType != "CALIBRATION";
        }

        private static bool PrecisionOK(int precision)
        {
            if (precision == Precision.SingleFloat || precision == Precision.DoubleFloat)
            {
                return true;
            }

            return false;
        }
    }
}
