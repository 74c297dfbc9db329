/*
 * The texts this driver is listed and logged under, and the request format that tells whether a
 * unit must be linked again.
 */
namespace SOLNOTEC.SDK.Plug_in;

public static class Verify {
    public const string name_册 = "Aten Power";
    public const string moreInfoURL_册 = "";
    public const string log_册 = "Aten";
    public const string header_册 = "SOLNOTEC.Aten";
    public const string method_册 = "()";
    public const string errors_册 = "The unit refused the login and password.";
    public const string path_册 = "{0}:{1}:{2}";
}
