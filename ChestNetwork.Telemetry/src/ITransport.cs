namespace ChestNetwork.Telemetry
{
	/// Where the exporter hands a serialized batch. True means the collector took it; false means
	/// it did not, and the exporter may try the same body again. An implementation never throws.
	public interface ITransport
	{
		bool Send(byte[] body);
	}
}
