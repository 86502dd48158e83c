/*
 * Defines the duplex WCF contract for a streaming server service: a salt query, a byte-array
 * log-on, a generic request/response call, a log-off, and a one-way callback the server can invoke
 * on the client. WCFCommsMessage sends only one byte array over the wire. For the normal
 * transport, that array is a transport byte followed by the message type, the version and the
 * payload. Its typed properties unpack that array lazily on first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.IO.Compression;
using System.IO;

namespace StreamingServerServiceWCFInterface
{
    /// <summary>
    /// Shared string constants, kept in one place so both ends of a broadcast use identical values.
    /// </summary>
    public class Globals
    {
        public const string STREAMING_SERVER_SERVICE_BROADCAST_STRING = "StreamingServerServiceAdvertisementData";
        public const string STREAMING_SERVER_CLIENT_BROADCAST_STRING = "ClientRequestStreamingServerServiceAdvertisementData";
    }

    [DataContract]
    public class WCFCommsMessage
    {
        /// <summary>
        /// These three fields are not data members. After deserialization only _data is present,
        /// and these fields are rebuilt from it by DecompressIfRequired.
        /// </summary>
        int _messageType;
        int _messageVersion = 1;
        byte[] _decompressedData;
        [DataMember]
        byte[] _data;

        /// <summary>
        /// For the normal transport, byte 0 holds the transport, bytes 1-4 the type and bytes 5-8
        /// the version, both in BitConverter's machine byte order, followed by the payload.
        /// Example: type 2, version 1 and payload {9} on a little-endian machine give
        /// 0,2,0,0,0,1,0,0,0,9. For any other transport the constructor returns before assigning
        /// _data.
        /// </summary>
        public WCFCommsMessage(int messageType, int messageVersion, byte[] data, enClientTransport transport)
        {
            List<byte> wrapData = new List<byte>();
            wrapData.Add((byte)transport);
            List<byte> realData = new List<byte>();
            realData.AddRange(BitConverter.GetBytes(messageType));
            realData.AddRange(BitConverter.GetBytes(messageVersion));
            if (data != null)
                realData.AddRange(data);

            if (transport == enClientTransport.normal)
                wrapData.AddRange(realData);
            else
                return;
            _data = wrapData.ToArray();
        }

        /// <summary>
        /// Unpacks only while _decompressedData is null, so a failed or skipped attempt is retried
        /// on every property read. An empty _data or a non-normal transport byte leaves the fields
        /// unchanged. A buffer too short for both integers throws, and the catch leaves Data null.
        /// </summary>
        void DecompressIfRequired()
        {
            if (_decompressedData == null)
                try
                {
                    if ((_data == null) || (_data.Length < 1))
                        return;
                    byte transport = _data[0];
                    byte[] decData = new byte[_data.Length - 1];
                    Array.Copy(_data, 1, decData, 0, decData.Length);
                    if (transport != (byte)enClientTransport.normal)
                        return;
                    _messageType = BitConverter.ToInt32(decData, 0);
                    _messageVersion = BitConverter.ToInt32(decData, 4);
                    _decompressedData = new byte[decData.Length - 8];
                    Array.Copy(decData, 8, _decompressedData, 0, _decompressedData.Length);
                }
                catch(Exception)
                {
                    _decompressedData = null;
                }
        }
        public int MessageType
        {
            get
            {
                DecompressIfRequired();
                return _messageType;
            }
        }
        public int MessageVersion
        {
            get
            {
                DecompressIfRequired();
                return _messageVersion;
            }
        }

        public byte[] Data
        {
            get
            {
                DecompressIfRequired();
                return _decompressedData;
            }
        }

        /// <summary>
        /// Closing the GZipStream writes the gzip trailer before ToArray reads the buffer, so the
        /// returned bytes form a complete gzip stream.
        /// </summary>
        static byte[] Compress(byte[] data)
        {
            using (var compressedStream = new MemoryStream())
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
            {
                zipStream.Write(data, 0, data.Length);
                zipStream.Close();
                return compressedStream.ToArray();
            }
        }

        /// <summary>
        /// Reads the whole gzip stream into a new array and returns it.
        /// </summary>
        static byte[] Decompress(byte[] data)
        {
            using (var compressedStream = new MemoryStream(data))
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            using (var resultStream = new MemoryStream())
            {
                zipStream.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }

    }

    /// <summary>
    /// Carries the salt and a parameter string describing the algorithm, as returned by the Salt
    /// operation.
    /// </summary>
    [DataContract]
    public class SaltInfo
    {
        [DataMember]
        byte[] _salt;
        [DataMember]
        string _params = "";

        public SaltInfo()
        {
        }

        public SaltInfo(byte[] salt, string param)
        {
            _salt = salt;
            _params = param;
        }

        /// <summary>
        /// Salt data returned for authentication purposes
        /// </summary>
        public byte[] Salt
        {
            get { return _salt; }
            set { _salt = value; }
        }
        /// <summary>
        /// Parameters of cryptographic algorithm being used during salt encoding
        /// </summary>
        public string Params
        {
            get { return _params; }
            set { _params = value; }
        }
    }
    // Define a service contract.
    [ServiceContract(CallbackContract = typeof(IMyContractCallback))]
    public interface IStreamingServerServiceWCFInterface
    {
        [OperationContract]
        SaltInfo Salt();

        [OperationContract]
        bool LogOn(byte[] logOnInfo);

        [OperationContract]
        WCFCommsMessage GenericCall(WCFCommsMessage msg);
        
        [OperationContract]
        void LogOff();
    }

    /// <summary>
    /// Declared as the CallbackContract, so the binding must support duplex. Because the operation
    /// is one-way, the server sends without waiting for a reply.
    /// </summary>
    public interface IMyContractCallback
    {
        [OperationContract(IsOneWay = true)]
        void GenericCallbackFunction(WCFCommsMessage msg);
    }


    /// <summary>
    /// Stored as the first byte of WCFCommsMessage data. Only normal is packed and unpacked by the
    /// message code.
    /// </summary>
    public enum enClientTransport : int
    {
        normal = 0,
        sec = 3
    }
}
