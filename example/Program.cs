// Does the host program's part: finds the plug-in through MEF, and reads an mzXML file through it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using Nonlinear.RawDataReader.Interfaces;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are needed; the exit code is 2 for bad usage or a missing
            // export, 1 for a file that fails to read, and 0 otherwise.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example Lcms|Metabolomics FILE.mzXML");
                return 2;
            }

            // The first argument picks the contract, so Lcms gives
            // Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod; a word that no export uses
            // leads to the message below.
            var contract = "Nonlinear.Rothbury." + args[0] + ".MsDataImportCreateJobMethod";
            // Only MzXmlReader.dll in the program's own directory is searched for exports.
            var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "MzXmlReader.dll");
            // Metadata comes as a dictionary, so Name and MethodIdentifier are read by key;
            // FirstOrDefault leaves null when nothing matches.
            var export = new CompositionContainer(catalog).GetExports<object, IDictionary<string, object>>(contract).FirstOrDefault();
            if (export == null)
            {
                Console.WriteLine("No reader is exported as " + contract);
                return 2;
            }

            var dataReader = (IRawDataReader)export.Value;
            Console.WriteLine("{0} ({1}), filter {2}", export.Metadata["Name"], export.Metadata["MethodIdentifier"], dataReader.OpenFileFilter);

            var traceReader = dataReader.CreateTraceReader(args[1], null);
            // The as-cast lets the using dispose the reader only if it is disposable; returning
            // from the catch still disposes it.
            using (traceReader as IDisposable)
            {
                try
                {
                    ISingleBinScanData scan;
                    // A null scan marks the end of the file.
                    while ((scan = traceReader.TryNextTrace()) != null)
                    {
                        var d = scan.Description;
                        // Masses and Intensities pair by index; invariant culture keeps a point as
                        // the decimal separator, as in 100.5=1000.
                        var peaks = scan.Masses.Select((mass, i) => string.Format(CultureInfo.InvariantCulture, "{0}={1}", mass, scan.Intensities[i]));
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "scan {0}, {1} s, {2:0}%, precursor {3}, {4}, {5}: {6}",
                            d.ScanNumber, d.RetentionTime.TotalSeconds, d.PercentComplete, d.PrecursorMz, d.ProfiledOrCentroided, d.Polarity, string.Join(" ", peaks)));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine("{0}: {1}", ex.Message, ex.InnerException?.Message);
                    return 1;
                }

                // Conversion details are printed only after every scan has been read.
                Console.WriteLine(traceReader.GetConversionDetails());
            }

            return 0;
        }
    }
}
