namespace PelraRa
{
	/// <summary>
	/// One authorized news service: its name, the logon it was authorized with, the activation
	/// number the service handed out, and its web address.
	/// </summary>
	public class Service
	{
		public string Name;
		public string User;
		public string ActivationNumber;
		public string Url;
	}
}
