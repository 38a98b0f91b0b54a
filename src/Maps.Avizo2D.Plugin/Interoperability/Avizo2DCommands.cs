/*
 * Holds script command text for the application; most entries are composite format strings, and
 * their numbered placeholders are filled in before sending.
 */
namespace Maps.Avizo2D.Plugin.Interoperability
{
	/// <summary>
	/// Commands available for the protocol.
	/// </summary>
	public class Avizo2DCommands
	{
		public const string QuitCommand = "quit";

		public static readonly string GetVersion = "set s [app version]; app send $s {0} {1};";

		public static readonly string GetSupportedFeature = "set s [a2d getInfo {0}]; app send $s {1} {2};";

		public const string LoadFileCommand = "load \"{0}\"";

		/// <summary>
		/// Doubled braces are format escapes for literal braces, and the catch sends -1 when the
		/// measure-group query fails.
		/// </summary>
		public const string GetMeasureGroupCommand = "set s [ expr {{ [catch {{ a2d getMeasureGroups |& cat}} msg] ? -1 : [ a2d getMeasureGroups] }}]; app send $s {0} {1};";
	}
}
