/*
 * Forwards each dispatched request, response and call context to the ClientHandler given at
 * construction, and completes when its SendAsync does.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.Common.Web
{
    public class SPRoutingDispatcher
    {
        private readonly ClientHandler clientHandler;

        public SPRoutingDispatcher ( ClientHandler clientHandler )
        {
            this.clientHandler = clientHandler;
        }

        public async Task DispatchRequestAsync ( SPHttpRequest request, SPHttpResponse response, CallContext callContext, CancellationToken cancellationToken )
        {
            await clientHandler.SendAsync( request, response, callContext );
        }
    }
}
