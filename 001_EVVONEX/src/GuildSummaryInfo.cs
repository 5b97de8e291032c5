/*
 * Fills a guild summary from a parsed key-to-value dictionary and reads only the keys that are
 * present.
 */
using System.Collections.Generic;

public class GuildSummaryInfo {

    public long GID;
    public string CountryCode;
    public bool Open;
    public string Name;
    public string Motto;
    public string Lang;
    public int Size;
    public long LastModified;

    /// <summary>
    /// A null dictionary only sets Name to "ParseError"; missing keys leave fields unchanged, so
    /// parsing a partial dictionary keeps earlier values.
    /// </summary>
    public void ParseData(Dictionary<string, object> data) {
        if (data == null) {
            Name = "ParseError";
            return;
        }

        object obj = null;
        if (data.TryGetValue("gid", out obj)) {
            GID = (long)obj;
        }
        if (data.TryGetValue("cc", out obj)) {
            CountryCode = (string)obj;
        }
        if (data.TryGetValue("open", out obj)) {
            Open = (bool)obj;
        }

        if (data.TryGetValue("name", out obj)) {
            Name = (string)obj;
        }

        if (data.TryGetValue("motto", out obj)) {
            Motto = (string)obj;
        }

        if (data.TryGetValue("lang", out obj)) {
            Lang = (string)obj;
        }

        // The code expects size boxed as a long; unboxing needs the exact type, so it unboxes to
        // long first and then narrows to int.
        if (data.TryGetValue("size", out obj)) {
            Size = (int)(long)obj;
        }
        // The "active" value is what gets stored in LastModified.
        if (data.TryGetValue("active", out obj)) {
            LastModified = (long)obj;
        }
    }
}
