/*
 * The outcome of a scripted telnet login: the logged-in text was seen, the login was refused, or
 * nothing that matched came back in time.
 */
namespace SOLNOTEC.Support
{
	public enum SOLNOTECTelnetLogin
	{
		LoggedIn,
		Refused,
		NoAnswer
	}
}
