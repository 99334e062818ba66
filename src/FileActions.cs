namespace PelraRa
{
	/// <summary>
	/// The actions of a list row; each value is the index of its image in ilActions.
	/// </summary>
	public enum FileActions { _READ=0, VOICE, DELETE };
}
