/*
 * Keeps a push connection to the Finch server and turns its JSON messages into calls to the
 * handlers passed to the constructor. OpenWebSocket builds the ws or wss address from the API URL,
 * connects under a lock and starts Receive on the thread pool. Receive joins frames into whole
 * messages, and Dispatch picks the handler by the message's type field. Connect and receive
 * failures reach onError with the code "websocket".
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Finch
{
    /// <summary>
    /// The push channel of the Finch server (its "ws" address): it tells the Finch component when the data of a variant changes.
    /// </summary>
    public class WebSocketHelper
    {
        /// <summary>
        /// The handlers are called from the receive loop on a thread-pool thread, not on Rhino's UI
        /// thread.
        /// </summary>
        private readonly Action<string, string[]> onVariantDataUpdated;
        private readonly Action<string, string> onError;
        private readonly Action<string, bool> onVariantProcessed;
        private readonly Action<string> onVariantProcessing;
        private readonly Action<string, string> onResourceChanged;
        /// <summary>
        /// Lets one OpenWebSocket run at a time, so concurrent calls cannot both find no open
        /// socket and connect twice.
        /// </summary>
        private readonly SemaphoreSlim opening = new SemaphoreSlim(1, 1);
        private ClientWebSocket socket;

        public WebSocketHelper(Action<string, string[]> onVariantDataUpdated, Action<string, string> onError, Action<string, bool> onVariantProcessed,
            Action<string> onVariantProcessing, Action<string, string> onResourceChanged)
        {
            this.onVariantDataUpdated = onVariantDataUpdated;
            this.onError = onError;
            this.onVariantProcessed = onVariantProcessed;
            this.onVariantProcessing = onVariantProcessing;
            this.onResourceChanged = onResourceChanged;
        }

        /// <summary>
        /// Opens the connection unless it is open already; a failure is reported to the error handler.
        /// </summary>
        public async Task OpenWebSocket()
        {
            string apiUrl = RhinoHelper.PluginConfig.ApiUrl;
            if (string.IsNullOrEmpty(apiUrl))
            {
                return;
            }
            await opening.WaitAsync().ConfigureAwait(false);
            try
            {
                if (socket?.State == WebSocketState.Open)
                {
                    return;
                }
                socket = new ClientWebSocket();
                var address = new UriBuilder(new Uri(new Uri(apiUrl.TrimEnd('/') + "/"), "ws"));
                address.Scheme = address.Scheme == "https" ? "wss" : "ws";
                await socket.ConnectAsync(address.Uri, CancellationToken.None).ConfigureAwait(false);
                // Receive gets this socket rather than the field, so a later reconnect that
                // replaces the field does not switch a running loop over to the new socket.
                ClientWebSocket connected = socket;
                _ = Task.Run(() => Receive(connected));
            }
            catch (Exception e)
            {
                onError("websocket", e.Message);
            }
            finally
            {
                // This also runs on the early return for an already open socket, so the lock is
                // never left held.
                opening.Release();
            }
        }

        private async Task Receive(ClientWebSocket connected)
        {
            var buffer = new byte[8192];
            try
            {
                while (connected.State == WebSocketState.Open)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await connected.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        // A message may span several frames; each frame is appended until
                        // EndOfMessage.
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame ends the loop without calling onError.
                        return;
                    }
                    // Text that is not a JSON object throws here; the catch reports it, and the
                    // loop ends.
                    Dispatch(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                }
            }
            catch (Exception e)
            {
                onError("websocket", e.Message);
            }
        }

        private void Dispatch(JObject message)
        {
            string variantId = (string)message["variantId"];
            switch ((string)message["type"])
            {
                case "variantDataUpdated":
                    onVariantDataUpdated(variantId, message["paths"]?.ToObject<string[]>());
                    break;
                case "variantProcessing":
                    onVariantProcessing(variantId);
                    break;
                case "variantProcessed":
                    // A missing success field counts as success; message types not listed here are
                    // ignored.
                    onVariantProcessed(variantId, (bool?)message["success"] ?? true);
                    break;
                case "resourceChanged":
                    onResourceChanged((string)message["resourceType"], (string)message["resourceId"]);
                    break;
                case "error":
                    onError((string)message["code"], (string)message["message"]);
                    break;
            }
        }
    }
}
