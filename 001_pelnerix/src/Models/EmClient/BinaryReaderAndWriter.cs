/*
 * Wraps a BinaryReader so that each value read from the input stream is also written to an output
 * stream, through a BinaryWriter using the same encoding. This lets a caller copy binary data
 * while inspecting or changing parts of it. Each override reads through the base class and then
 * echoes the value unless copying is blocked. Between BlockCopy and UnBlockCopy, reads skip the
 * output, so the caller can write a replacement value to Output in its place. ReadString and
 * ReadChar block echo during their own base call, because that call reads through other overridden
 * members and would otherwise echo the raw pieces as well.
 */
using System;
using System.IO;
using System.Text;

namespace pelnerix.Models.EmClient
{
    public class BinaryReaderAndWriter : BinaryReader
    {
        /// <summary>
        /// Writer that receives the echoed values. It is created over the output stream in the
        /// constructor and is closed and disposed together with the reader.
        /// </summary>
        BinaryWriter _output;
        /// <summary>
        /// When true, the read overrides return their values without writing them to the output.
        /// </summary>
        bool _blockCopy;


        /// <summary>
        ///     blocks input data from going to output
        /// </summary>
        public void BlockCopy()
        {
            _blockCopy = true;
        }


        /// <summary>
        /// Resumes echoing. Values read while copying was blocked are not written later.
        /// </summary>
        public void UnBlockCopy()
        {
            _blockCopy = false;
        }


        /// <summary>
        /// Exposes the writer so callers can write their own data in place of blocked reads,
        /// keeping the output in step with the input.
        /// </summary>
        public BinaryWriter Output { get { return _output; } }


        public BinaryReaderAndWriter(Stream input, Stream output, Encoding encoding)
            : base(input, encoding)
        {
            // The writer uses the reader's encoding, so echoed chars and strings are encoded the
            // same way they were decoded.
            this._output = new BinaryWriter(output, encoding);
        }


        public override Int16 ReadInt16()
        {
            Int16 result = base.ReadInt16();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override Int32 ReadInt32()
        {
            Int32 result = base.ReadInt32();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override Int64 ReadInt64()
        {
            Int64 result = base.ReadInt64();
            if (!_blockCopy) _output.Write(result);
            return result;
        }

        /// <summary>
        ///     copy sbyte from the reader to the writer
        /// </summary>
        public override sbyte ReadSByte()
        {
            sbyte result = base.ReadSByte();
            if (!_blockCopy) _output.Write(result);
            return result;
        }

        /// <summary>
        ///     read float
        /// </summary>
        public override float ReadSingle()
        {
            float result = base.ReadSingle();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override String ReadString()
        {
            // The string is read while blocked, then written again through BinaryWriter, which
            // restores the same length-prefixed form; the caller's own block is kept.
            bool blocked = _blockCopy;
            _blockCopy = true;
            String result = base.ReadString();
            _blockCopy = blocked;
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override UInt16 ReadUInt16()
        {
            UInt16 result = base.ReadUInt16();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override UInt32 ReadUInt32()
        {
            UInt32 result = base.ReadUInt32();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override double ReadDouble()
        {
            double result = base.ReadDouble();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override decimal ReadDecimal()
        {
            decimal result = base.ReadDecimal();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        /// <summary>
        /// Only the chars actually returned are echoed, so near the end of the stream the written
        /// array can be shorter than count.
        /// </summary>
        public override Char[] ReadChars(int count)
        {
            Char[] result = base.ReadChars(count);
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override Char ReadChar()
        {
            // base.ReadChar reads through the overridden Read, so that echo is blocked here.
            bool blocked = _blockCopy;
            _blockCopy = true;
            Char result = base.ReadChar();
            _blockCopy = blocked;
            if (!_blockCopy) _output.Write(result);
            return result;
        }

        /// <summary>
        /// As with ReadChars, the echoed array holds only the bytes returned, which can be fewer
        /// than count at the end of the stream.
        /// </summary>
        public override byte[] ReadBytes(int count)
        {
            byte[] result = base.ReadBytes(count);
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override UInt64 ReadUInt64()
        {
            UInt64 result = base.ReadUInt64();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        public override int Read()
        {
            int result = base.Read();
            // Echoes the character that was read; nothing at end of stream.
            if (!_blockCopy && result != -1) _output.Write((char)result);
            return result;
        }


        public override int Read(byte[] buffer, int index, int count)
        {
            // Copies exactly as many items as were read, which can be fewer than count near the
            // end.
            int result = base.Read(buffer, index, count);
            if (!_blockCopy) _output.Write(buffer, index, result);
            return result;
        }


        public override int Read(char[] buffer, int index, int count)
        {
            int result = base.Read(buffer, index, count);
            if (!_blockCopy) _output.Write(buffer, index, result);
            return result;
        }


        public override byte ReadByte()
        {
            byte result = base.ReadByte();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        /// <summary>
        /// Any nonzero input byte reads as true and is echoed as the byte 1.
        /// </summary>
        public override bool ReadBoolean()
        {
            bool result = base.ReadBoolean();
            if (!_blockCopy) _output.Write(result);
            return result;
        }


        /// <summary>
        /// Passes straight to the base class and adds no echo. The typed overrides write their own
        /// decoded values instead.
        /// </summary>
        protected override void FillBuffer(int numBytes)
        {
            base.FillBuffer(numBytes);
        }


        /// <summary>
        /// Closing the reader also closes the output writer, and with it the output stream.
        /// </summary>
        public override void Close()
        {
            base.Close();
            _output.Close();
        }


        /// <summary>
        /// Disposing the reader also disposes the writer, so both streams are released together.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _output.Dispose();
        }

    }
}
