using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Jalsatro
{
    /// <summary>
    /// Represents an interop class that connects the Library for SAS to Jalsatro.
    /// </summary>
    public class LibSasInterop
    {
        /// <summary>
        /// Specifies the possible output formats of the decoder.
        /// </summary>
        public enum SASDecoderFormat
        {
            SASDecoderWAV = 0,
            SASDecoderAIFF = 1,
            SASDecoderCAF = 2,
            SASDecoderUnknown = -1
        }

        /// <summary>
        /// States the status of the application while running.
        /// </summary>
        public enum SASDecoderStatus
        {
            SASDecoderAbort = 0, SASDecoderContinue, SASDecoderDone
        }

        /// <summary>
        /// Defines the options for encoding with SAS.
        /// </summary>
        /// <remarks>
        /// Tag: SASEncoderOptions
        /// </remarks>
        public struct SASEncoderOptions
        {
            /// <summary>
            /// The buffer size in bytes
            /// </summary>
            public int buffer;

            /// <summary>
            /// If the file should be immediately read back and verified (Relative number to be discovered).
            /// </summary>
            public int verify;

            /// <summary>
            /// The compression ratio required (num seconds).
            /// </summary>
            public int compression;
        }

        /// <summary>
        /// Defines the encoder object for encoding a file into FLAC through the SAS wrapper.
        /// </summary>
        /// <remarks>
        /// Tag: SASEncoder
        /// </remarks>
        public struct SASEncoder
        {
            /// <summary>
            /// The options the encoding will use for the operation.
            /// </summary>
            public SASEncoderOptions opts;

            /// <summary>
            /// The name of the input file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string input_name;

            /// <summary>
            /// The number of channels in the output file.
            /// </summary>
            public int channels;

            /// <summary>
            /// The bits per sample of the output file.
            /// </summary>
            public int bps;

            /// <summary>
            /// The sample rate of the output file.
            /// </summary>
            public int sample_rate;

            /// <summary>
            /// The number of frames of the output file.
            /// </summary>
            public int frames;

            /// <summary>
            /// The buffer size of the output file.
            /// </summary>
            public int buffer_size;

            /// <summary>
            /// The buffer for the FLAC file.
            /// </summary>
            public IntPtr flac_buffer;

            /// <summary>
            /// The buffer PCM16.
            /// </summary>
            public IntPtr pcm16_buffer;
        }

        /// <summary>
        /// Invokes the encode file action in SAS.
        /// </summary>
        /// <param name="s">The SAS encoder object.</param>
        /// <param name="in_file">The file to be encoded.</param>
        /// <param name="flac_file">The output file to be written to.</param>
        /// <param name="info_file">The information file.</param>
        /// <returns>The result code of the encoder.</returns>
        [DllImport("Jalsatro-SAS.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SASEncoder_encode_file(IntPtr s, [MarshalAs(UnmanagedType.LPStr)]string in_file, [MarshalAs(UnmanagedType.LPStr)]string flac_file, [MarshalAs(UnmanagedType.LPStr)]string info_file);

        /// <summary>
        /// Invokes the SAS identifier command.
        /// </summary>
        /// <param name="path">The audio file path to get the SAS ID of.</param>
        /// <returns>The string representation SAS id hash.</returns>
        [DllImport("Jalsatro-SAS.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SASIdHash([MarshalAs(UnmanagedType.LPStr)]string path);

        /// <summary>
        /// Decodes the given FLAC file into a normal WAV or AIFF file.
        /// </summary>
        /// <param name="flac_file">The flac file to decode.</param>
        /// <param name="out_file">The file to decode to.</param>
        /// <returns>An integer on a failure value.</returns>
        [DllImport("Jalsatro-SAS.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SASDecoder_decode_file(SASDecoderFormat format, [MarshalAs(UnmanagedType.LPStr)]string flac_file, [MarshalAs(UnmanagedType.LPStr)]string out_file);
        
        /// <summary>
        /// Touching DynamicDllLoader here runs its static constructor, which sets the platform DLL
        /// directory before any SAS entry point is bound.
        /// </summary>
        static LibSasInterop()
        {
            DynamicDllLoader.Initialize();
        }

        /// <summary>
        /// Decodes the given file from a FLAC to some output audio file.
        /// </summary>
        /// <param name="inputEncoded">The FLAC file to decode.</param>
        /// <param name="outputDecoded">The output file; an AIFF extension selects AIFF, otherwise WAV.</param>
        /// <returns>The result code of the decoder.</returns>
        public static int DecodeFromFlac(string inputEncoded, string outputDecoded)
        {
            // This loads the library from the platform folder and throws if it is missing; it is
            // called on every decode.
            DynamicDllLoader.Initialize("Jalsatro-SAS.dll");
            var format = SASDecoderFormat.SASDecoderWAV;
            var ext = Path.GetExtension(outputDecoded);

            // The match ignores case, so ".AIF" and ".aiff" both select AIFF; any other extension,
            // CAF included, gives WAV.
            if (ext != null && new[] { ".aif", ".aiff" }.Contains(ext.ToLower()))
            {
                format = SASDecoderFormat.SASDecoderAIFF;
            }
            return SASDecoder_decode_file(format, inputEncoded, outputDecoded);
        }
        /// <summary>
        /// Encodes the raw-data file into a FLAC encoded audio file.
        /// </summary>
        /// <param name="inputDecoded">The raw file to be encoded.</param>
        /// <param name="outputEncoded">The FLAC output file.</param>
        /// <param name="infoFile">The information json file.</param>
        public static void EncodeRawToFlac(string inputDecoded, string outputEncoded, string infoFile)
        {
            // Only the options are set; the other fields stay zero or null before the struct is
            // marshalled.
            var args = new SASEncoder();
            var opts = new SASEncoderOptions() {buffer = 1024, verify = 1, compression = 5};
            args.opts = opts;

            // The native call receives a pointer to a copy of the struct in unmanaged memory, not
            // a managed reference.
            IntPtr param_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SASEncoder)));
            Marshal.StructureToPtr(args, param_ptr, false);

            // The result code is discarded.
            SASEncoder_encode_file(param_ptr, inputDecoded, outputEncoded, infoFile);
        }

        /// <summary>
        /// Gets the SAS identifier of the currently loaded sample file.
        /// </summary>
        /// <param name="sampleFile">The sample file to load.</param>
        /// <returns>The SAS ID.</returns>
        public static async Task<string> GetSasIdAsync(string sampleFile)
        {
            // Runs on the thread pool so the native call does not block the caller; the returned
            // pointer is read as an ANSI string.
            return await Task.Run(() => Marshal.PtrToStringAnsi(SASIdHash(sampleFile)));
        }
    }
}
