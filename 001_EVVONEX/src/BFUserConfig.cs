/*
 * Reads "Assets/user.cfg" line by line and keeps the values of the IncludeDebugChannels and
 * ExcludeDebugChannels keys in two public string fields. Empty lines and lines starting with '#'
 * are skipped. If opening or reading throws, the exception is printed to the console and the
 * fields keep whatever they held before.
 */
using System;
using System.IO;
using System.Text;

public class BFUserConfig {
  public BFUserConfig() {
  }

/// <summary>Loads the config file</summary>
///
  public void LoadConfigFile() {
    try {
			StreamReader file = new StreamReader("Assets/user.cfg", Encoding.Default);
			string line = file.ReadLine();
			while (line != null) {
        ProcessLine(line);
				line = file.ReadLine();
			}

		}
		catch (Exception e) {
			Console.WriteLine("Could not load user.cfg  Add one under Assets if you want to change debug filtering.\n{0}", e);
		}
  }

  public string mExcludeDebugChannels;
  public string mIncludeDebugChannels;

  private void ProcessLine(string line) {
    if(line.Length == 0 || line[0] == '#') {
        return;
    }
    int equalsStart = line.IndexOf('=');
    // A '=' at index 0 or no '=' at all skips the line, so keys are never empty;
    // "IncludeDebugChannels=AI,Net" gives key "IncludeDebugChannels" and value "AI,Net". Nothing
    // is trimmed, so "IncludeDebugChannels = x" matches no case. A repeated key overwrites the
    // earlier value.
    if(equalsStart > 0) {
        string key = line.Substring(0, equalsStart);
        string val = line.Substring(equalsStart + 1);
        switch (key) {
            case "IncludeDebugChannels":
                mIncludeDebugChannels = val;
                break;
            case "ExcludeDebugChannels":
                mExcludeDebugChannels = val;
                break;
            default:
                break;
        }
    }
  }
}
