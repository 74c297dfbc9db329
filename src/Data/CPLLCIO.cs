/*
 * Writes setup errors into the host's error list.
 */
using System.Collections.Generic;
using SOLNOTEC.SDK;

namespace SOLNOTEC.Data;

public static class CPLLCIO {

    // The refused-login message goes on every field that errorsOn named.
    public static void invalidUsernamePassword(IDictionary<string, string> errors, CPLLCSDKConfigText text) {
        foreach (var name in text.errorFields) {
            errors[name] = text.errorText;
        }
    }
}
