/*
 * Holds a named group of raw string values for the settings tree.
 */
namespace dalreNor.Controls {
public class fenlerenViewTreeSettings_Section {
	public string name=string.Empty;
	public string[] value;
}
}
