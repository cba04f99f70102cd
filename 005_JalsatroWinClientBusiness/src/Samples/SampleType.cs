/*
 * Defines a fixed set of audio and MIDI sample types, each with its file extensions and a
 * compressed flag, and maps a file path or extension to one of them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalsatro;

namespace Jalsatro.WinClient.Business.Samples
{
	public class SampleType
	{
		public static readonly SampleType Wav = new SampleType(".wav");
		public static readonly SampleType Aif = new SampleType(".aif", ".aiff");
		public static readonly SampleType Mp3 = new SampleType(".mp3") { IsCompressed = true };
		public static readonly SampleType Midi = new SampleType(".midi", ".mid");
		public static readonly SampleType Ogg = new SampleType(".ogg") { IsCompressed = true };
		public static readonly SampleType Flac = new SampleType(".flac") { IsCompressed = true };
		public static readonly SampleType Aac = new SampleType(".aac", ".m4a") { IsCompressed = true };


		readonly List<string> _extensions;
		public IEnumerable<string> Extensions => _extensions;

		public bool IsCompressed { get; set; }

		/// <summary>
		/// Search order for GetTypeForExtension; the first type listing the extension wins.
		/// </summary>
		public static readonly IEnumerable<SampleType> AllTypes = new[] { Wav, Aif, Mp3, Midi, Ogg, Flac, Aac };

		public SampleType(params string[] extensions)
		{
			this._extensions = new List<string>(extensions);
		}

		public static SampleType GetTypeForFile(string filePath)
		{
			if(string.IsNullOrEmpty(filePath))
				return null;
			return GetTypeForExtension(Path.GetExtension(filePath));
		}

		/// <summary>
		/// Expects the leading dot, as Path.GetExtension returns it. Case is ignored, e.g.
		/// "KICK.AIFF" gives Aif, and unknown or empty extensions give null.
		/// </summary>
		public static SampleType GetTypeForExtension(string extension)
		{
			return AllTypes.FirstOrDefault(st => st.Extensions.Any(ex => ex.Equals(extension, System.StringComparison.OrdinalIgnoreCase)));
		}

		public override string ToString()
		{
			// E.g. Aif prints ".aif,.aiff".
			return string.Join(",",Extensions);
		}
	}
}
