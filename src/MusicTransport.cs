using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>Which music-transport command the bridge asked for.</summary>
public static class MusicActions
{
	public const string Play = "play";
	public const string Pause = "pause";
	public const string Next = "next";
	public const string Prev = "prev";
	public const string Track = "track";
	public const string List = "list";
	public const string Now = "now";

	/// <summary>
	/// Lists every action the transport accepts.
	/// </summary>
	public static readonly string[] Names = { Play, Pause, Next, Prev, Track, List, Now };
}

/// <summary>What one pushed command needs to say: its name, and the track for <c>track N</c>.</summary>
public sealed class MusicArgs
{
	public string Action { get; init; }
	/// <summary>
	/// Only meaningful for the track action; 1-based, matching the numbers List shows.
	/// </summary>
	public int Track { get; init; }
}

/// <summary>
/// What the transport says back. Kept free of Unity and of the playlist, so what
/// a chat reply reads is unit-testable instead of being grown into a string in
/// the middle of a patch.
/// </summary>
public static class MusicTransportReply
{
	/// <summary>Shown when a command has no playlist to address.</summary>
	public const string NoPlaylist = "no custom playlist on this stage";

	// Files may be numbered past nine, so every leading number is kept
	// together up to its separator.
	private static readonly Regex LeadingFileNumber = new(@"^\d+(?:[._]\d+)*[ _.\-]+(?=.)", RegexOptions.Compiled);

	/// <summary>
	/// Turns a file name into what the list shows. The number the player has to
	/// type is the "N/count" prefix of the line, not whatever digits the file
	/// happened to be named with, so <c>01 - the scientist - dying freedom</c>
	/// reads as <c>the scientist - dying freedom</c>.
	/// </summary>
	public static string DisplayName(string name) => LeadingFileNumber.Replace(name, "");

	/// <summary>
	/// All of the tracks, one per line. When a track is current it is marked but
	/// stays in place, because renumbering the list around it is what would make
	/// <c>track 7</c> name a different song than it did a moment ago.
	/// </summary>
	public static string List(IReadOnlyList<string> names, int current) =>
		string.Join(
			"\n",
			names.Select((name, at) => $" {(at + 1 == current ? ">" : " ")}{at + 1,2}  {DisplayName(name)}"));

	/// <summary>Which track is playing now, with its number, or that none is yet.</summary>
	public static string Now(IReadOnlyList<string> names, int current) =>
		current < 1 ? "no track chosen yet" : $"{current}/{names.Count}  {DisplayName(names[current - 1])}";

	/// <summary>The reply to <c>play</c> and to <c>next</c> and <c>prev</c>.</summary>
	public static string Changed(IReadOnlyList<string> names, int current) =>
		"playing " + Now(names, current);

	/// <summary>
	/// Says what resume did. "Is already playing" for a track that was never
	/// paused would read as a broken command.
	/// </summary>
	public static string Resume(bool wasPlaying, bool nowPlaying) =>
		wasPlaying
			? "music is already playing"
			: nowPlaying
				? "music resumed"
				: "no paused music to resume";

	/// <summary>Says what pause did.</summary>
	public static string Pause(bool wasPlaying) => wasPlaying ? "music paused" : "music is not playing";

	/// <summary>Names the track asked for when it is out of range, with the count to check it against.</summary>
	public static string OutOfRange(int number, int count) =>
		$"track {number} is not between 1 and {count}";
}
