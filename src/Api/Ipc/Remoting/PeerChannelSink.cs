/*
 * A channel sink that sits after the binary formatter on the peers' TCP channel, so it sees each
 * call already deserialized. The object is both the provider and the sink: CreateSink builds the
 * rest of the chain and returns itself. ProcessMessage looks up the server type behind the called
 * URI. It answers calls to ElevatedUtilities or CachedFileClientService with an exception and
 * passes every other call to the next sink.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads;
using Intuit.Spc.Esd.WinClient.Api.Internal.Ipc;

namespace Intuit.Spc.Esd.WinClient.Ipc.Remoting
{
    /// <summary>
    /// The sink of the peers' TCP channel: refuses their calls of the services that IpcRemotingServer
    /// publishes to this machine's client programs, and hands on the rest
    /// </summary>
    public class PeerChannelSink : IServerChannelSinkProvider, IServerChannelSink
    {
        /// <summary>
        /// The sink built from Next, and the one that ProcessMessage hands permitted calls to.
        /// </summary>
        private IServerChannelSink mNextSink;

        public IServerChannelSinkProvider Next { get; set; }

        public IServerChannelSink NextChannelSink
        {
            get { return mNextSink; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            // The rest of the chain is built first, so a call that passes the check has a sink to
            // go to.
            mNextSink = Next.CreateSink(channel);
            return this;
        }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            IMethodCallMessage call = (IMethodCallMessage)requestMsg;
            // The check goes by the type registered for the URI, so it covers every URI that
            // object is published under.
            Type type = RemotingServices.GetServerTypeForUri(call.Uri);
            if (type == typeof(ElevatedUtilities) || type == typeof(CachedFileClientService))
            {
                // The refusal goes back to the peer as a remoting exception in the reply.
                // Returning Complete means the call stops here and no later sink sees it.
                responseMsg = new ReturnMessage(new RemotingException(call.Uri + " is not served to peers"), call);
                responseHeaders = null;
                responseStream = null;
                return ServerProcessing.Complete;
            }

            // Every other call, including one whose URI has no registered type, goes on unchanged.
            return mNextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
