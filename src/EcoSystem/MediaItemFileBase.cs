/*
 * Base for media items backed by a path on disk. It derives the file's name, extension, formatted
 * size and shell icon from FilePath, and it checks whether an extension is in the
 * semicolon-separated accepted list. Each derived property reads FilePath on every access, so
 * assigning a new path changes all of them.
 */
using ALDATO.Data;
using Ixrolia.REST;
using System;
using System.Drawing;
using System.IO;

namespace ALDATO.EcoSystem
{
	public abstract class MediaItemFileBase : MediaItemBase, IDataIntfBase, IMediaFile, IMediaItem
	{
		public MediaItemFileBase(string filePath)
		{
			this.FilePath = filePath;
		}

		public string FilePath { get; set; }
		public string FileName { get { return Path.GetFileName(this.FilePath); } }
		public string FileExtension { get { return Path.GetExtension(this.FilePath); } }
		/// <summary>
		/// Reads the length from disk on every call, so a missing file throws here.
		/// </summary>
		public string FileSize { get { return string.Format(new ToolBox.FileSizeFormatProvider(), "{0:fs}", (new FileInfo(this.FilePath)).Length); } }

		/// <summary>
		/// Draws the associated shell icon onto a new bitmap of the icon's size. Any failure yields
		/// null instead of an exception.
		/// </summary>
		public Bitmap FileIcon
		{
			get
			{
				Bitmap retVal;
				try
				{
					using (var ico = Icon.ExtractAssociatedIcon(this.FilePath))
					{
						retVal = new Bitmap(ico.Width, ico.Height);
						using (var g = Graphics.FromImage(retVal))
						{
							g.Clear(Color.Transparent);
							g.DrawIcon(ico, new Rectangle(0, 0, retVal.Width, retVal.Height));
						}
					}
				}
				catch
				{
					retVal = null;
				}

				return retVal;
			}
		}

		public override string DebugDisplayName
		{
			get { return Path.GetFileNameWithoutExtension(this.FilePath); }
		}

		public static bool CanHandleFileFormat(string filename)
		{
			string ext = Path.GetExtension(filename);
			// The full extension, dot included, is compared with each list entry, ignoring case. A
			// name without an extension is rejected.
			return !string.IsNullOrWhiteSpace(ext) && Array.Exists(ListHelper.C_AcceptedFileExtensions.Split(';'), e => string.Equals(e, ext, StringComparison.InvariantCultureIgnoreCase)); // case insensitive
		}
	}
}
