/*
 * Checks the contract in two ways. The first test hosts the example service on its own port and,
 * over a live duplex channel, verifies the salt, log-on, echoed reply and callback push. The
 * second test drives WCFCommsMessage's data contract directly through DataContractSerializer. It
 * covers a null payload and a _data field too short to hold type and version.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using Example;
using StreamingServerServiceWCFInterface;
using Xunit;

public class ContractTests
{
    class RecordingCallback : IMyContractCallback
    {
        public WCFCommsMessage Received;
        /// <summary>
        /// The push runs on a WCF thread, so the test waits on this event instead of polling
        /// Received.
        /// </summary>
        public ManualResetEventSlim Arrived = new ManualResetEventSlim();

        public void GenericCallbackFunction(WCFCommsMessage msg)
        {
            Received = msg;
            Arrived.Set();
        }
    }

    [Fact]
    public void DuplexContractCarriesCallsRepliesAndPushes()
    {
        // A different port from the example's, so the two can run side by side.
        const string address = "net.tcp://localhost:8751/StreamingServerTest";
        ServiceHost host = Program.Host(address);
        RecordingCallback callback = new RecordingCallback();
        var factory = Program.Connect(address, callback);
        IStreamingServerServiceWCFInterface client = factory.CreateChannel();
        try
        {
            SaltInfo salt = client.Salt();
            Assert.Equal(16, salt.Salt.Length);
            Assert.Equal("16 random bytes", salt.Params);
            Assert.True(client.LogOn(Encoding.UTF8.GetBytes("alice")));

            WCFCommsMessage reply = client.GenericCall(new WCFCommsMessage(5, 3, new byte[] { 1, 2, 3 }, enClientTransport.normal));
            Assert.Equal(5, reply.MessageType);
            Assert.Equal(3, reply.MessageVersion);
            Assert.Equal(new byte[] { 1, 2, 3 }, reply.Data);
            // Received is read only after Arrived is set, so the test sees the value written on
            // the callback thread.
            Assert.True(callback.Arrived.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(5, callback.Received.MessageType);
            Assert.Equal(new byte[] { 1, 2, 3 }, callback.Received.Data);
            client.LogOff();
        }
        finally
        {
            ((ICommunicationObject)client).Abort();
            factory.Abort();
            host.Close();
        }
    }

    /// <summary>
    /// Deserializes with the same contract type used for writing, so the tests exercise the real
    /// wire shape.
    /// </summary>
    static WCFCommsMessage Read(string xml)
    {
        using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            return (WCFCommsMessage)new DataContractSerializer(typeof(WCFCommsMessage)).ReadObject(reader);
    }

    [Fact]
    public void EnvelopeParsesNullPayloadAndToleratesShortData()
    {
        StringBuilder xml = new StringBuilder();
        using (XmlWriter writer = XmlWriter.Create(xml))
            new DataContractSerializer(typeof(WCFCommsMessage)).WriteObject(writer, new WCFCommsMessage(7, 2, null, enClientTransport.normal));
        // Only _data crosses: transport byte 0, then type 7 and version 2 as Int32s.
        Assert.EndsWith("><_data>AAcAAAACAAAA</_data></WCFCommsMessage>", xml.ToString());
        WCFCommsMessage empty = Read(xml.ToString());
        Assert.Equal(7, empty.MessageType);
        Assert.Equal(2, empty.MessageVersion);
        // A null payload comes back as an empty array, not null.
        Assert.Empty(empty.Data);

        // Transport byte 0, then only 3 bytes where type and version need 8.
        WCFCommsMessage shortData = Read("<WCFCommsMessage xmlns=\"http://schemas.datacontract.org/2004/07/StreamingServerServiceWCFInterface\"><_data>AAECAw==</_data></WCFCommsMessage>");
        // Short data yields a null payload instead of throwing while deserializing.
        Assert.Null(shortData.Data);
    }
}
