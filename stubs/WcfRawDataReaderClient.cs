// Stand-in for the host's library WcfRawDataReaderClient, which can't be had:
// only the members that the plug-in and the example call.
using System;
using System.IO;
using System.Xml;
using Nonlinear.RawDataReader.Interfaces;

namespace WcfRawDataReaderClient
{
    public class SingleBinScanData : ISingleBinScanData
    {
        public SingleBinScanData(float[] masses, float[] intensities, ScanDescription description)
        {
            Masses = masses;
            Intensities = intensities;
            Description = description;
        }

        public float[] Masses { get; }
        public float[] Intensities { get; }
        public ScanDescription Description { get; }
    }

    public abstract class GenericFileReader<T> : IRawDataReader where T : ITraceReader
    {
        protected abstract string OpenFileFilter { get; }

        protected abstract T CreateTraceReader(string fileName, byte[] parameters);

        protected Stream OpenRead(string fileName)
        {
            return File.OpenRead(fileName);
        }

        string IRawDataReader.OpenFileFilter
        {
            get { return OpenFileFilter; }
        }

        ITraceReader IRawDataReader.CreateTraceReader(string fileName, byte[] parameters)
        {
            return CreateTraceReader(fileName, parameters);
        }
    }

    public abstract class ReadOnlyStream : Stream
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Reads through the stream it wraps, and tells how far into it it has read.
    /// </summary>
    public class ProgressStream : ReadOnlyStream
    {
        private readonly Stream stream;
        private long bytesRead;

        public ProgressStream(Stream stream)
        {
            this.stream = stream;
        }

        public double PercentComplete
        {
            get { return 100.0 * bytesRead / stream.Length; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = stream.Read(buffer, offset, count);
            bytesRead += read;
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) stream.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Decodes the base64 text of the element the reader stands on, and leaves the reader behind it.
    /// Disposing it leaves the reader open.
    /// </summary>
    public class Base64ElementInputStream : ReadOnlyStream
    {
        private readonly XmlReader reader;

        public Base64ElementInputStream(XmlReader reader)
        {
            this.reader = reader;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return reader.ReadElementContentAsBase64(buffer, offset, count);
        }
    }
}
