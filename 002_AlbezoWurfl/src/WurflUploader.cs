/*
 * Writes a WurflIndex's manifest, main data file and patch files as indented XML. SaveWurfl
 * resolves the data and patch file locations against the manifest URI. It writes only the parts
 * flagged NeedsSaving unless SaveAll is set, then clears every flag. Only file URIs can be
 * written, and CharacterEntityXmlTextWriter keeps the text output ASCII by turning other
 * characters into numeric entities.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Albezo.Wurfl
{
	
	public class WurflUploader
	{
		public WurflUploader()
		{}

		public static readonly XmlSerializer manifestSerializer = new XmlSerializer(typeof(WurflManifest));
		public static readonly XmlSerializer dataSerializer = new XmlSerializer(typeof(WurflData));
		public static readonly XmlSerializer patchSerializer = new XmlSerializer(typeof(WurflPatch));
		
		bool fSaveAll = false;
		public bool SaveAll
		{
			get { return fSaveAll; }
			set { fSaveAll = value;}
		}
		
		FileMode fFileMode = FileMode.Create;
		public FileMode Mode
		{
			get { return fFileMode; }
			set { fFileMode = value; }
		}
		
		FileAccess fFileAccess = FileAccess.Write;

		FileShare fFileShare = FileShare.Read;
		public FileShare Share
		{
			get { return fFileShare; }
			set { fFileShare = value; }
		}
		
		bool fCreateMissingDirectories = false;
		public bool CreateMissingDirectories
		{
			get { return fCreateMissingDirectories; }
			set { fCreateMissingDirectories = value; }
		}

		public void SaveWurfl(WurflIndex index, string manifestPath)
		{
			// Turns a possibly relative path into an absolute file URI, so that the data and patch
			// sources can later be resolved relative to it.
			UriBuilder ub = new UriBuilder();
			ub.Path = Path.GetFullPath(manifestPath);
			ub.Scheme = Uri.UriSchemeFile;
			ub.Host = null;
			SaveWurfl(index, ub.Uri);
		}		
		
		public void SaveWurfl(WurflIndex index)
		{
			SaveWurfl(index, index.Manifest.Uri);
		}
		
		public void SaveWurfl(WurflIndex index, Uri manifestUri)
		{
			// Saving to a URI other than the manifest's own sets SaveAll on this uploader. It
			// stays set for later calls too.
			WurflManifest manifest = index.Manifest;
		
			// if it changes, we need to save anyway to the new location
			if (manifestUri.ToString() != manifest.Uri.ToString()) SaveAll = true;

			// save if changed
			Stream s;
			if (fSaveAll || manifest.NeedsSaving)
			{
				s = OpenWrite(manifestUri);
				try
				{
					this.SaveManifest(s, manifest);
					manifest.NeedsSaving = false;
				}
				finally
				{
					// The stream is closed even when serialization throws; in that case the part's
					// NeedsSaving flag stays set.
					s.Close();
				}
			}
			
			if (fSaveAll || manifest.DataRef.NeedsSaving)
			{
				s = OpenWrite(new Uri(manifestUri, manifest.DataRef.Src));
				try
				{
					SaveData(s, manifest.DataRef.Data);
					manifest.DataRef.NeedsSaving = false;
				}
				finally
				{
					s.Close();
				}
			}

			foreach(WurflRef r in manifest.PatchRef)
			{
				if (fSaveAll || r.NeedsSaving)
				{
					s = OpenWrite(new Uri(manifestUri, r.Src));
					try
					{
						SavePatch(s, r.Data);
						r.NeedsSaving = false;
					}
					finally
					{
						s.Close();
					}
				}
			}

			// Reached only when no write threw, and it leaves every part marked as saved.
			manifest.NeedsSaving = false;
			manifest.DataRef.NeedsSaving = false;
			foreach(WurflRef r in manifest.PatchRef)
			{
				r.NeedsSaving = false;
			}
		}

		Stream OpenWrite(Uri uri)
		{
			if (uri.IsFile)
			{
				// Creates any missing parent folders of the target file.
				if (fCreateMissingDirectories) Directory.CreateDirectory(Path.GetDirectoryName(uri.LocalPath));
				// The default FileMode.Create truncates an existing file. Access is always Write.
				return File.Open(uri.LocalPath, fFileMode, fFileAccess, fFileShare);
			}
			else
			{
				// The argument name reported is "manifestUri" even when the rejected URI belongs
				// to a data or patch file.
				throw new ArgumentException(String.Format("Unsupported scheme '{0}' for saving", uri.Scheme), "manifestUri");
			}
		}

		void SaveManifest(Stream wurflManifestFile, WurflManifest manifest)
		{
			manifestSerializer.Serialize(Wrap(wurflManifestFile), manifest);
		}
		
		void SaveData(Stream wurflDataFile, WurflAbstractBase data)
		{
			dataSerializer.Serialize(Wrap(wurflDataFile), data);	
		}
		
		void SavePatch(Stream wurflPatchFile, WurflAbstractBase data)
		{
			patchSerializer.Serialize(Wrap(wurflPatchFile), data);	
		}
		
		public static XmlWriter Wrap(Stream stream)
		{
			// Output passes through a 32 KB buffer into a StreamWriter. Indented formatting lays
			// the XML out across lines.
			StreamWriter streamWriter = new StreamWriter(new BufferedStream(stream, 32768));
			CharacterEntityXmlTextWriter writer = new CharacterEntityXmlTextWriter(streamWriter);
			writer.Formatting = Formatting.Indented;
			return writer;
		}

	}

	
	
	public class CharacterEntityXmlTextWriter : XmlTextWriter
	{
		public CharacterEntityXmlTextWriter(TextWriter writer): base(writer)
		{ }
		
		/// <summary>
		/// Every character above '~', meaning any non-ASCII character, is written as a numeric
		/// character entity so the output stays ASCII; a surrogate pair makes one entity.
		/// </summary>
		public override void WriteString(string text)
		{
			char[] buffer = text.ToCharArray();			
			for(int i = 0; i < buffer.Length; i++)
			{
				// Arguments are evaluated left to right, so the low surrogate is read at i+1
				// before i++ moves past the pair. Characters at or below '~' go through
				// WriteChars, which still escapes markup characters such as &.
				if (char.IsHighSurrogate(buffer[i]) && i + 1 < buffer.Length && char.IsLowSurrogate(buffer[i + 1]))
					base.WriteSurrogateCharEntity(buffer[i + 1], buffer[i++]);
				else if (buffer[i] > '~')
					base.WriteCharEntity(buffer[i]);
				else
					base.WriteChars(buffer, i, 1);
			}
		}
	}
	
}
