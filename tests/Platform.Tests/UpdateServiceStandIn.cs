// Stand-in for the ZENTANOR tool update service: it serves the files it is given by their path (the
// signed catalog pointer, objects by hash, package envelopes) and answers 404 for anything else.
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tests
{
    internal sealed class UpdateServiceStandIn : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = Files.TryGetValue(request.RequestUri.AbsolutePath, out byte[] file)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(file) }
                : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new ByteArrayContent(new byte[0]) };
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }
}
