/*
 * The setup fields a platform defines and reads: text fields, polling seconds and native power.
 * Values come from the host's config store; validate writes the errors of required fields left
 * empty and of polling seconds out of range.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK;

public class CPLLCSDKConfigText {

    public const string pollingName = "pollingSeconds";
    public const string nativePowerName = "nativePower";

    private readonly DataDrivenConfigurationController _store;
    /// <summary>
    /// Each entry is [name, label], and only fields added with required set are recorded.
    /// </summary>
    private readonly List<string[]> _required = [];
    /// <summary>
    /// The label stays null until addPollingSeconds runs, and validate skips the range check while
    /// it is null.
    /// </summary>
    private string _pollingLabel;
    private int _pollingDefault, _pollingMin, _pollingMax;

    public string errorText { get; private set; } = string.Empty;
    public string[] errorFields { get; private set; } = [];

    public CPLLCSDKConfigText(DataDrivenConfigurationController store) {
        this._store = store;
    }

    public void addString(string name, string label, string hint, string instructions, bool required, bool multiline) {
        if (required) {
            this._required.Add([name, label]);
        }
    }

    /// <summary>
    /// A later call replaces both the text and the field list of an earlier one.
    /// </summary>
    public void errorsOn(string text, params string[] names) {
        this.errorText = text;
        this.errorFields = names;
    }

    public void addPollingSeconds(int value, int min, int max, string label, string name) {
        this._pollingDefault = value;
        this._pollingMin = min;
        this._pollingMax = max;
        this._pollingLabel = label;
    }

    public void addNativePower() {
        // TryAdd keeps any value already stored, so "false" is written only when the field is
        // absent.
        this._store.Values.TryAdd(nativePowerName, "false");
    }

    public string getString(string name) {
        return this._store.Values.TryGetValue(name, out var value) ? value : null;
    }

    public int getPollingSeconds(string name) {
        // A null name reads pollingName. A missing or non-integer value yields the default, which
        // is 0 if addPollingSeconds was never called.
        return int.TryParse(getString(name ?? pollingName), out var value) ? value : this._pollingDefault;
    }

    /// <summary>
    /// With min 10, max 3600 and label "Polling seconds", a stored "5" writes "Polling seconds must
    /// be from 10 to 3600.". A stored "abc" falls back to the default and may pass.
    /// </summary>
    internal void validate(IDictionary<string, string> errors) {
        foreach (var field in this._required) {
            // A value that is only whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(getString(field[0]))) {
                errors[field[0]] = $"{field[1]} is required.";
            }
        }
        var seconds = getPollingSeconds(null);
        if (this._pollingLabel != null && (seconds < this._pollingMin || seconds > this._pollingMax)) {
            errors[pollingName] = $"{this._pollingLabel} must be from {this._pollingMin} to {this._pollingMax}.";
        }
    }
}
