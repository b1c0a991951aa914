/*
 * Reports upload progress for multipart HTTP bodies. Both content classes have the base class
 * write the whole multipart body into a MemoryStream. They then pass that buffer to
 * CopyToStreamAsync, which rewinds it and copies it to the transport stream chunk by chunk,
 * calling the progress callback with bytes written and total length. The full body is therefore
 * held in memory before any of it is sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using NORDALIN;


namespace NORDALIN
{
    internal static class ProgressContent
    {
        public static async Task CopyToStreamAsync(Stream from, Stream to, Action<long, long> progress, int bufferSize)
        {
            var buffer = new byte[bufferSize];

            // The rewind is required because the source was just written and sits at its end;
            // without it the first read returns 0 and nothing is sent.
            from.Position = 0;

            long uploaded = 0;
            // Reports (0, total) before any bytes move; with a 10000-byte body and a 4096 buffer,
            // the later calls are (4096, 10000), (8192, 10000) and (10000, 10000).
            progress(uploaded, from.Length);
          
           

            while (true)
            {
                int read = await from.ReadAsync(buffer,0,buffer.Length);
                // Zero means the source is exhausted; a bufferSize of 0 also ends the copy here at
                // once.
                if (read == 0)
                    break;
                await to.WriteAsync(buffer,0,read);
                
                uploaded += read;

                progress(uploaded, from.Length);


            }

        }

     
    }

    internal class ProgressMultipartContent : MultipartContent
    {
        private readonly Action<long, long> _progress;
        private readonly int _bufferSize;

        public ProgressMultipartContent(string subtype, Action<long, long> progress, int bufferSize = 4096) 
            : base(subtype)
        {
            _progress = progress;
            _bufferSize = bufferSize;
           
        }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
        {
            using (var content = new MemoryStream())
            {
                await base.SerializeToStreamAsync(content, context);
                await ProgressContent.CopyToStreamAsync(content, stream, _progress, _bufferSize);

            }
        }
    }

    internal class ProgressMultipartFormDataContent : MultipartFormDataContent
    {
        private readonly Action<long, long> _progress;
        private readonly int _bufferSize;

        public ProgressMultipartFormDataContent(Action<long, long> progress, int bufferSize = 4096) : base()
        {
            _progress = progress;
            _bufferSize = bufferSize;

        }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
        {
            using (var content = new MemoryStream())
            {
                await base.SerializeToStreamAsync(content, context);
                await ProgressContent.CopyToStreamAsync(content, stream, _progress, _bufferSize);

            }
        }
    }
}
