/*
 * The texts this driver is listed and logged under, and the request format that tells whether a
 * unit must be linked again.
 */
namespace SOLNOTEC.SDK.Plug_in;

public static class Verify {
    public const string name = "Aten Power";
    public const string moreInfoURL = "";
    public const string module = "Aten";
    public const string header_册 = "SOLNOTEC.Aten";
    public const string callSuffix = "()";
    public const string loginError = "The unit refused the login and password.";
    public const string requestFormat = "{0}:{1}:{2}";
}
