using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ALDATO.EcoSystem;

namespace ALDATO.Data
{
	/// <summary>
	/// A media item with its linked data: the original tag and picture read from the medium, the
	/// proposals, ids, hints, results and errors that the workers add.
	/// </summary>
	public abstract class MediaItemBase : DataIntfBase, IMediaItem, INotifyPropertyChanged
	{
		protected IPictureProposal pictureCurrent;
		private ProcessState state;

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler<ProcessStateChangedEventArgs> ProcessStateChanged;

		public abstract string DebugDisplayName { get; }
		public abstract MediaLocationType LocationType { get; }
		public abstract string UniqueIdentifier { get; }
		public abstract bool CanStorePrivateData { get; }

		public abstract void ReadMediaInfos();
		public abstract void SaveProposals(IEnumerable<IDataIntfBase> proposals);
		public abstract bool SavePrivateDatas(IEnumerable<KeyValuePair<string, byte[]>> frameDatas, object tagLibFile = null);
		public abstract IDictionary<string, byte[]> LoadPrivateDatas(IEnumerable<string> idents, object tagLibFile = null);
		public abstract void DeletePicture();
		public abstract void DeleteAllTagInformation();

		/// <summary>
		/// The tag as it will be written.
		/// </summary>
		public ITagProposal _TagCurrent { get; set; }

		/// <summary>
		/// The proposal of the medium's own tag: the one that carries the original score release.
		/// </summary>
		public ITagProposal _TagOriginal
		{
			get
			{
				return GetDataIntfs<ITagProposal>().FirstOrDefault(e => e._ScoreRelease != null && e._ScoreRelease.IsOriginal);
			}
		}

		public IPictureProposal _PictureOriginal
		{
			get { return GetDataIntfs<IPictureProposal>().FirstOrDefault(e => e.Source == InfoSource.File); }
		}

		public bool HasOriginalData { get; set; }

		public ProcessState State
		{
			get { return state; }
			set
			{
				state = value;
				if (ProcessStateChanged != null)
					ProcessStateChanged(this, new ProcessStateChangedEventArgs() { NewProcessState = value });
				OnPropertyChanged("State");
			}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public void AddExceptionError(Exception exception)
		{
			AddDataIntf(new Error(exception));
			Logging.Log<MediaItemBase>.LogError("{0}: {1}", DebugDisplayName, exception.Message);
		}

		/// <summary>
		/// Drops what the workers added; the original tag, its score release and picture stay
		/// unless all is set.
		/// </summary>
		public void DeleteDataIntfs(bool all)
		{
			var original = all ? null : _TagOriginal;
			var pictureOriginal = all ? null : _PictureOriginal;
			RemoveDataIntfs(e => e != null && (ReferenceEquals(e, original) || ReferenceEquals(e, pictureOriginal)));
		}

		public byte[] LoadPrivateData(string ident, object tagLibFile = null)
		{
			byte[] data;
			return LoadPrivateDatas(new[] { ident }, tagLibFile).TryGetValue(ident, out data) ? data : null;
		}

		/// <summary>
		/// A null value removes the entry; answers whether the key existed.
		/// </summary>
		public bool SavePrivateData(string ident, byte[] data, object tagLibFile = null)
		{
			return SavePrivateDatas(new[] { new KeyValuePair<string, byte[]>(ident, data) }, tagLibFile);
		}

		/// <summary>
		/// Keeps the original tag's values in the backup private data of the medium.
		/// </summary>
		protected void StoreOriginalData(object tagLibFile)
		{
			var tag = _TagOriginal;
			if (tag == null)
				return;
			var backup = new XElement("Backup",
				new XElement("Title", tag.Title), new XElement("Artist", tag.Artist), new XElement("Album", tag.Album),
				new XElement("Genre", tag.Genre), new XElement("Comments", tag.Comments), new XElement("Lyrics", tag.Lyrics),
				new XElement("TrackNum", tag.TrackNum), new XElement("TrackCount", tag.TrackCount), new XElement("Year", tag.Year));
			SavePrivateData(PrivateFrameIdents.Backup, System.Text.Encoding.UTF8.GetBytes(backup.ToString()), tagLibFile);
			HasOriginalData = true;
		}

		/// <summary>
		/// Takes the used fields of each tag proposal into the current tag and the used picture as
		/// the current picture; later proposals win.
		/// </summary>
		public void UseProposals(IEnumerable<IDataIntfBase> proposals)
		{
			if (_TagCurrent == null)
				_TagCurrent = new TagWriteable();
			var current = _TagCurrent;
			foreach (var proposal in proposals)
			{
				var tag = proposal as ITagProposal;
				var picture = proposal as IPictureProposal;
				if (tag != null)
				{
					if (tag.UseTitle) { current.Title = tag.Title; current.UseTitle = true; }
					if (tag.UseArtist) { current.Artist = tag.Artist; current.UseArtist = true; }
					if (tag.UseAlbum) { current.Album = tag.Album; current.UseAlbum = true; }
					if (tag.UseGenre) { current.Genre = tag.Genre; current.UseGenre = true; }
					if (tag.UseComments) { current.Comments = tag.Comments; current.UseComments = true; }
					if (tag.UseLyrics) { current.Lyrics = tag.Lyrics; current.UseLyrics = true; }
					if (tag.UseTrackNum) { current.TrackNum = tag.TrackNum; current.UseTrackNum = true; }
					if (tag.UseTrackCount) { current.TrackCount = tag.TrackCount; current.UseTrackCount = true; }
					if (tag.UseYear) { current.Year = tag.Year; current.UseYear = true; }
				}
				else if (picture != null && picture.UsePicture)
				{
					pictureCurrent = picture;
				}
			}
			OnPropertyChanged("_TagCurrent");
			OnPropertyChanged("HasPictureCurrent");
		}

		/// <summary>
		/// Writes a worker's raw answer to the debug folder of the program's data path.
		/// </summary>
		public void StoreDebugInfo(string name, string extension, string content, string subFolder = null)
		{
			string dir = Path.Combine(ToolBox.Toolbox.GetBasicPath(), "Debug", subFolder ?? string.Empty);
			Directory.CreateDirectory(dir);
			string fileName = string.Join("_", (DebugDisplayName + "." + name).Split(Path.GetInvalidFileNameChars()));
			File.WriteAllText(Path.Combine(dir, fileName + "." + extension), content ?? string.Empty);
		}

		public virtual IAlbumItem CreateAlbumItem()
		{
			return AlbumItem.Create(this);
		}
	}
}
