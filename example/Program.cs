/*
 * Runs a full round trip over net.tcp inside one process. Main hosts ExampleService, opens a
 * duplex channel back to it with a PrintingCallback and fetches a salt. It then logs on with the
 * first argument and sends each remaining argument as a GenericCall. For every call, the service
 * pushes the message to the caller's callback before replying, so each text argument prints both a
 * reply line and a callback line. Host and Connect build both ends on the same unsecured
 * NetTcpBinding, and the tests reuse them.
 */
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using StreamingServerServiceWCFInterface;

namespace Example
{
    /// <summary>
    /// A minimal server side of the contract: a fresh random salt, a log-on that accepts any
    /// non-empty log-on info, and a GenericCall that pushes the message to the caller's callback
    /// before answering with its type, version and payload.
    /// </summary>
    public class ExampleService : IStreamingServerServiceWCFInterface
    {
        public SaltInfo Salt()
        {
            byte[] salt = new byte[16];
            // The generator is disposed as soon as the 16-byte buffer is filled.
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            return new SaltInfo(salt, "16 random bytes");
        }

        public bool LogOn(byte[] logOnInfo)
        {
            // Only null or zero-length input is refused; the bytes themselves are never checked.
            return (logOnInfo != null) && (logOnInfo.Length > 0);
        }

        public WCFCommsMessage GenericCall(WCFCommsMessage msg)
        {
            // OperationContext.Current belongs to the incoming call, so the push goes to whichever
            // client made this call, and it is issued before the reply is returned.
            OperationContext.Current.GetCallbackChannel<IMyContractCallback>().GenericCallbackFunction(msg);
            // Type, version and payload are echoed, but the transport is always reset to normal,
            // whatever the caller sent.
            return new WCFCommsMessage(msg.MessageType, msg.MessageVersion, msg.Data, enClientTransport.normal);
        }

        public void LogOff()
        {
        }
    }

    class PrintingCallback : IMyContractCallback
    {
        /// <summary>
        /// Must be set before any push arrives, because Signal throws once the count is already
        /// zero.
        /// </summary>
        public CountdownEvent Received;

        public void GenericCallbackFunction(WCFCommsMessage msg)
        {
            Console.WriteLine("callback: type {0}, version {1}, {2}", msg.MessageType, msg.MessageVersion, Encoding.UTF8.GetString(msg.Data));
            Received.Signal();
        }
    }

    public static class Program
    {
        public static ServiceHost Host(string address)
        {
            ServiceHost host = new ServiceHost(typeof(ExampleService));
            // Host and Connect must use matching bindings, or the client cannot reach the
            // endpoint.
            host.AddServiceEndpoint(typeof(IStreamingServerServiceWCFInterface), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }

        public static DuplexChannelFactory<IStreamingServerServiceWCFInterface> Connect(string address, IMyContractCallback callback)
        {
            // The factory is not opened here; CreateChannel and the first call open it, and the
            // callback object receives every push.
            return new DuplexChannelFactory<IStreamingServerServiceWCFInterface>(callback, new NetTcpBinding(SecurityMode.None), address);
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe USER [TEXT...]");
                return 2;
            }
            const string address = "net.tcp://localhost:8750/StreamingServer";
            ServiceHost host = Host(address);
            // The count is one per text argument. For example, "Example.exe bob hi there" gives 2,
            // and with only USER it is 0, so the later Wait returns at once.
            PrintingCallback callback = new PrintingCallback { Received = new CountdownEvent(args.Length - 1) };
            var factory = Connect(address, callback);
            IStreamingServerServiceWCFInterface client = factory.CreateChannel();
            try
            {
                SaltInfo salt = client.Salt();
                Console.WriteLine("salt: {0} ({1})", BitConverter.ToString(salt.Salt).Replace("-", ""), salt.Params);
                // An empty USER encodes to zero bytes, so the service refuses it and Main exits
                // with 1.
                if (!client.LogOn(Encoding.UTF8.GetBytes(args[0])))
                {
                    Console.WriteLine("log-on refused");
                    return 1;
                }
                Console.WriteLine("log-on accepted");
                for (int i = 1; i < args.Length; i++)
                {
                    // The type is the argument's index and the version is fixed at 1, so "there"
                    // in the example above goes out as type 2.
                    WCFCommsMessage reply = client.GenericCall(new WCFCommsMessage(i, 1, Encoding.UTF8.GetBytes(args[i]), enClientTransport.normal));
                    Console.WriteLine("reply: type {0}, version {1}, {2}", reply.MessageType, reply.MessageVersion, Encoding.UTF8.GetString(reply.Data));
                }
                // The Wait result is ignored, so callbacks that never arrive only delay the exit;
                // they do not change the exit code.
                callback.Received.Wait(TimeSpan.FromSeconds(10));
                client.LogOff();
                return 0;
            }
            finally
            {
                // Under Mono, Close() on a duplex net.tcp client waits out its timeout; Abort() ends it at once.
                ((ICommunicationObject)client).Abort();
                // Teardown runs client, then factory, then host, so the client side is torn down
                // before its listener stops.
                factory.Abort();
                host.Close();
            }
        }
    }
}
