/*
 * Reads and writes the tags of one media file on disk through TagLib. ReadMediaInfos opens the
 * file and copies its tag into an editable current tag and into a proposal for the original
 * values, with the cover picture resized to JobOptions.C_MaxPictureSize. SaveProposals removes all
 * tags and recreates the ones for MP3 or MP4. It then merges the original with the chosen
 * proposals, writes the result, saves and reads the tag back. Private binary data is kept in ID3v2
 * private frames, or as Base64 text in Apple dash boxes for MP4. Each method that opens the file
 * locks on the instance first.
 */
using ALDATO.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using TagLib;
using System.IO;
using ImageWorker;

namespace ALDATO.EcoSystem
{
	public class MediaItemFile : MediaItemFileBase
	{
		/// <summary>
		/// Set to true at the end of every ReadFromTag(Tag) call; no code here sets it back to
		/// false.
		/// </summary>
		private bool _TagExists;

		public MediaItemFile()
			: base("MP3")
		{ }

		/// <summary>
		/// The flag is a static setting of TagLib, so it changes how every TagLib string in the
		/// process is decoded, not only strings in this class.
		/// </summary>
		static MediaItemFile()
		{
			// http://stackoverflow.com/questions/1198316/tag-lib-sharp-doesnt-preserve-diacritic
			ByteVector.UseBrokenLatin1Behavior = true;
		}

		public MediaItemFile(string filePath)
			: base(filePath)
		{ }


		/// <summary>
		/// A file flagged as possibly corrupt is only recorded as an error, and the in-memory tags
		/// keep their previous values. For any other unexpected failure the error is just logged,
		/// and _TagCurrent is made non-null so that ArtTitAlb and other readers still have an
		/// object.
		/// </summary>
		public override void ReadMediaInfos()
		{
			try
			{
				lock (this)
				{
					using (TagLib.File file = TagLib.File.Create(this.FilePath))
					{
						if (file.PossiblyCorrupt)
						{
							this.AddExceptionError(new Exception("Die Datei ist möglicherweise beschädigt: " + string.Join(Environment.NewLine, file.CorruptionReasons)));
							return;
						}

						//
						// read current values from file
						//
						ReadFromTag(file.Tag);
						// The already open file is passed along. HasOriginalData becomes true only
						// when a private entry under the Backup ident is found.
						HasOriginalData = LoadPrivateData(PrivateFrameIdents.Backup, file) != null;
					}
				}
			}
			catch (CorruptFileException exc)
			{
				this.AddExceptionError(exc);
			}
			catch (Exception exc)
			{
				if (this._TagCurrent == null)
					this._TagCurrent = new TagWriteable();
				Logging.Log<MediaItemFile>.LogError("Datei kann nicht gelesen werden '{0}': '{1}'.", this.FilePath, exc.Message);
			}
		}


		/// <summary>
		/// Fills both the editable current tag and the original proposal from the same tag, reusing
		/// existing objects where possible. The proposal and its picture are created and registered
		/// only on the first read. Later reads overwrite their values in place.
		/// </summary>
		private void ReadFromTag(Tag tag)
		{
			TagWriteable writable = this._TagCurrent as TagWriteable;
			if (writable == null) 
				writable = new TagWriteable();
			this.ReadFromTag(tag, writable);
			this._TagCurrent = writable;

			TagProposal proposal = this._TagOriginal as TagProposal;
			if (proposal == null)
			{
				proposal = new TagProposal();
				this.AddDataIntf(proposal);
				proposal.AddDataIntf(new ScoreRelease() { IsOriginal = true });
			}
			this.ReadFromTag(tag, proposal);

			if (proposal != null)
			{
				IPicture picture = this.FirstOrDefaultFrontCover(tag);
				// A direct cast, so a _PictureOriginal of an unrelated type throws instead of
				// being replaced.
				PictureProposal pict = (PictureProposal)this._PictureOriginal;
				if (pict == null)
				{
					pict = new PictureWriteable() { Source = InfoSource.File };
					pict.AddDataIntf(proposal);
					pict.AddDataIntf(new WebLink(InfoSource.File, this.FilePath, true, true));
					this.AddDataIntf(pict);
				}

				if (picture != null)
				{
					this.ReadFromPicture(picture, pict, JobOptions.C_MaxPictureSize);
				}
				else
				{
					// With no picture in the tag the stored bytes are cleared, so a picture
					// deleted from the file disappears from the proposal too.
					pict.PictureData = null;
				}
			}

			// Drops any pending current picture. The notifications that follow let bound views
			// refresh the values derived from the new tag.
			this.pictureCurrent = null;
			this.OnPropertyChanged("HasPictureCurrent");
			this.OnPropertyChanged("Quality");
			this.OnPropertyChanged("ArtTitAlb");
			this.OnPropertyChanged("_TagCurrent");
			this._TagExists = true;
		}

		/// <summary>
		/// A null tag clears every field: texts become null and numbers 0. For example, a file
		/// without tags yields Year 0, not an empty year.
		/// </summary>
		private void ReadFromTag(Tag tag, TagProposal proposal)
		{
			proposal.Album = tag == null ? null : tag.Album;
			proposal.Artist = tag == null ? null : tag.FirstPerformer;
			proposal.Comments = tag == null ? null : tag.Comment;
			proposal.Lyrics = tag == null ? null : tag.Lyrics;
			proposal.Genre = tag == null ? null : tag.FirstGenre;
			proposal.Title = tag == null ? null : tag.Title;
			proposal.TrackCount = tag == null ? 0 : tag.TrackCount;
			proposal.TrackNum = tag == null ? 0 : tag.Track;
			proposal.Year = tag == null ? 0 : tag.Year;
			proposal.Source = InfoSource.File;
		}


		/// <summary>
		/// Converts the TagLib picture type by its numeric value, so both enums must share their
		/// numbers. A null maxSize keeps the original bytes unresized. The swap happens under a
		/// lock on the previous array, if there is one.
		/// </summary>
		private void ReadFromPicture(IPicture picture, PictureProposal proposal, int? maxSize)
		{
			proposal.Type = (ALDATO.Data.PictureType)picture.Type;
			byte[] newData = picture.Data.Data;
			if (maxSize.HasValue)
			{
				newData = ImageWorker.ImageWorker.Resize(newData, maxSize.Value);
			}
			if (proposal.PictureData != null)
			{
				lock (proposal.PictureData)
				{
					proposal.PictureData = newData;
				}
			}
			else
			{
				proposal.PictureData = newData;
			}
			proposal.Source = InfoSource.File;
		}

		/// <summary>
		/// Prefers a FrontCover picture and otherwise falls back to the first picture of any type.
		/// Returns null when the tag is null or has no pictures.
		/// </summary>
		private IPicture FirstOrDefaultFrontCover(Tag tag)
		{
			IPicture retVal = null;
			if (tag != null && tag.Pictures != null)
			{
				retVal = tag.Pictures.FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover);
				if (retVal == null)
				{
					retVal = tag.Pictures.FirstOrDefault();
				}
			}
			return retVal;
		}

		public bool TagExists
		{
			get { return this._TagExists; }
		}


		/// <summary>
		/// Discards in-memory edits by reading the file again. It is also the failure path of
		/// SaveProposals.
		/// </summary>
		public void RestoreOriginal()
		{
			this.ReadMediaInfos();
		}

		public TagMatchQuality Quality
		{
			get
			{
				return TagMatchQuality.Eq;
			}
		}

		/// <summary>
		/// For artist "A", title "B" and album "C" this gives "A-B (C)". _TagCurrent must not be
		/// null.
		/// </summary>
		public string ArtTitAlb
		{
			get
			{
				return string.Format("{0}-{1} ({2})", this._TagCurrent.Artist, this._TagCurrent.Title, this._TagCurrent.Album);
			}
		}

		public IScoreRelease _ScoreRelease
		{
			get
			{
				return null;
			}
		}


		/// <summary>
		/// The order of steps matters, because all tags are wiped first and only rebuilt
		/// afterwards. A CorruptFileException marks the item as failed; other exceptions raised
		/// before the save reach the caller.
		/// </summary>
		public override void SaveProposals(IEnumerable<IDataIntfBase> proposals)
		{
			try
			{
				lock (this)
				{
					using (TagLib.File file = TagLib.File.Create(this.FilePath))
					{
						if (file.PossiblyCorrupt)
						{
							this.AddExceptionError(new Exception("Die Datei ist möglicherweise beschädigt: " + string.Join(Environment.NewLine, file.CorruptionReasons)));
							return;
						}

						//
						// clear old tag and add new tag for current filetype
						//
						file.RemoveTags(TagTypes.AllTags);
						// Only the MP3 and MP4 MIME types get new tags. Other types keep only
						// whatever tag TagLib still provides after the removal.
						if (string.Compare(file.MimeType, ListHelper.C_AudioMimeType, StringComparison.CurrentCultureIgnoreCase) == 0) // MP3
						{
							file.GetTag(TagTypes.Id3v2, true);
							file.GetTag(TagTypes.Id3v1, true);
						}
						else if (string.Compare(file.MimeType, ListHelper.C_VideoMimeType, StringComparison.CurrentCultureIgnoreCase) == 0) // MP4
						{
							file.GetTag(TagTypes.Apple, true);
						}
						Tag tag = file.Tag;

						//
						// store backup of original data
						//
						this.StoreOriginalData(file);

						// Set proposal to backup
						foreach (IDataIntfBase proposal in proposals)
						{
							if (proposal is ITagProposal)
							{
								// Each Use flag of the original is set to the opposite of the
								// proposal's flag, so together they cover each field once. If
								// several tag proposals are passed, the last one decides.
								this._TagOriginal.UseAlbum = !((ITagProposal)proposal).UseAlbum;
								this._TagOriginal.UseArtist = !((ITagProposal)proposal).UseArtist;
								this._TagOriginal.UseComments = !((ITagProposal)proposal).UseComments;
								this._TagOriginal.UseGenre = !((ITagProposal)proposal).UseGenre;
								this._TagOriginal.UseLyrics = !((ITagProposal)proposal).UseLyrics;
								this._TagOriginal.UseTitle = !((ITagProposal)proposal).UseTitle;
								this._TagOriginal.UseTrackCount = !((ITagProposal)proposal).UseTrackCount;
								this._TagOriginal.UseTrackNum = !((ITagProposal)proposal).UseTrackNum;
								this._TagOriginal.UseYear = !((ITagProposal)proposal).UseYear;
							}
							else if (proposal is IPictureProposal)
							{
								this._PictureOriginal.UsePicture = !((IPictureProposal)proposal).UsePicture;
							}
						}

						// Applying the original first and the chosen proposals second rebuilds the
						// current tag. Fields that no proposal takes come back from the original,
						// since the file's tags were just removed.
						List<IDataIntfBase> tmpList = new List<IDataIntfBase>();
						tmpList.Add(this._TagOriginal);
						tmpList.Add(this._PictureOriginal);
						this.UseProposals(tmpList);

						//
						// set new values for selected data
						//
						this.UseProposals(proposals);

						// Only non-null values whose Use flag is set are written. Every other
						// field stays as the freshly created tag has it.
						if (this._TagCurrent != null)
						{
							if (this._TagCurrent.Title != null && this._TagCurrent.UseTitle)
								tag.Title = this._TagCurrent.Title;
							if (this._TagCurrent.Artist != null && this._TagCurrent.UseArtist)
								tag.Performers = new string[]{ this._TagCurrent.Artist };
							if (this._TagCurrent.Album != null && this._TagCurrent.UseAlbum)
								tag.Album = this._TagCurrent.Album;
							if (this._TagCurrent.Year.HasValue && this._TagCurrent.UseYear)
								tag.Year = this._TagCurrent.Year.Value;
							if (this._TagCurrent.TrackNum.HasValue && this._TagCurrent.UseTrackNum)
								tag.Track = this._TagCurrent.TrackNum.Value;
							if (this._TagCurrent.TrackCount.HasValue && this._TagCurrent.UseTrackCount)
								tag.TrackCount = this._TagCurrent.TrackCount.Value;
							if (this._TagCurrent.Genre != null && this._TagCurrent.UseGenre)
								tag.Genres = new string[] { this._TagCurrent.Genre };
							if (this._TagCurrent.Comments != null && this._TagCurrent.UseComments)
								tag.Comment = this._TagCurrent.Comments;
							if (this._TagCurrent.Lyrics != null && this._TagCurrent.UseLyrics)
								tag.Lyrics = this._TagCurrent.Lyrics;

						}
						// Replaces every picture in the tag with this single frame holding the
						// current picture's bytes.
						if (this.pictureCurrent != null && this.pictureCurrent.PictureData != null && this.pictureCurrent.UsePicture)
						{
							var pics = new IPicture[1];
							var bv = new ByteVector(this.pictureCurrent.PictureData, this.pictureCurrent.PictureData.Length);
							var pic = new TagLib.Picture(bv);
							var frame = new TagLib.Id3v2.AttachedPictureFrame(pic);
							frame.TextEncoding = StringType.Latin1;
							frame.MimeType = "image/jpeg";
							frame.Type = TagLib.PictureType.Other; // scheint die besten Ergebnisse in allen Playern zu bringen
							frame.Description = string.Empty;
							pics[0] = frame;
							file.Tag.Pictures = pics;
						}

						try
						{
							// sort Frames by ID to increase compatibility
							if (string.Compare(file.MimeType, ListHelper.C_AudioMimeType, StringComparison.CurrentCultureIgnoreCase) == 0) // MP3
							{
								TagLib.Id3v2.Tag id3v2 = (TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2);
								var frames = id3v2.GetFrames() as List<TagLib.Id3v2.Frame>;
								// The copy is taken before Clear because the sorted sequence is
								// read from it while the original list is emptied and refilled.
								var copy = new List<TagLib.Id3v2.Frame>(frames);
								frames.Clear();
								frames.AddRange(copy.OrderBy(p => p, new FrameIdComparer()));
							}

							file.Save();
							// Reading back after the save makes the in-memory tags match what is
							// now on disk.
							ReadFromTag(file.Tag);
							this.State = ProcessState.Success;
						}
						catch (Exception exc)
						{
							this.AddExceptionError(exc);
							this.State = ProcessState.Failed;
							// Re-reads the file while this lock is still held. Monitor locks are
							// reentrant, so the nested lock(this) in ReadMediaInfos doesn't block.
							this.RestoreOriginal();
						}
					}
				}
			}
			catch (CorruptFileException exc)
			{
				this.AddExceptionError(exc);
				this.State = ProcessState.Failed;
			}
		}


		/// <summary>
		/// When the caller passes an open TagLib.File, it is neither saved nor disposed here, and
		/// the caller must save it. Returns true if any key already had data before this call; for
		/// example, one existing key and one new key gives true. A null value deletes the entry.
		/// </summary>
		public override bool SavePrivateDatas(IEnumerable<KeyValuePair<string, byte[]>> frameDatas, object tagLibFile = null)
		{
			lock (this)
			{
				bool retVal = false;

				TagLib.File file = tagLibFile as TagLib.File;
				bool closeTag = file == null;
				if (file == null)
					file = TagLib.File.Create(this.FilePath);
				try
				{
					// The ID3v2 tag is requested with create set. The Apple branch is therefore
					// reached only when the file type can't hold an ID3v2 tag.
					TagLib.Id3v2.Tag id3v2 = (TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2, true);
					if (id3v2 != null)
					{
						//
						// MP3 (ID3 v2)
						//
						foreach (KeyValuePair<string, byte[]> kvp in frameDatas)
						{
							TagLib.Id3v2.PrivateFrame frm = TagLib.Id3v2.PrivateFrame.Get(id3v2, kvp.Key, false);
							retVal = retVal || frm != null;
							if (kvp.Value != null)
							{
								if (frm == null)
								{
									frm = TagLib.Id3v2.PrivateFrame.Get(id3v2, kvp.Key, true);
								}
								frm.PrivateData = kvp.Value;
							}
							else if (frm != null)
							{
								id3v2.RemoveFrame(frm);
							}
						}
					}
					else
					{
						TagLib.Mpeg4.AppleTag mp4tag = (TagLib.Mpeg4.AppleTag)file.GetTag(TagTypes.Apple, true);
						if (mp4tag != null)
						{
							//
							// MP4
							//
							foreach (KeyValuePair<string, byte[]> kvp in frameDatas)
							{
								retVal = retVal || !string.IsNullOrEmpty(mp4tag.GetDashBox(PrivateFrameIdents.MeanAppletag, kvp.Key));
								// MP4 dash boxes hold text, so the bytes are stored as Base64. A
								// null value is passed on as null.
								string stringData = kvp.Value == null ? null : Convert.ToBase64String(kvp.Value);
								mp4tag.SetDashBox(PrivateFrameIdents.MeanAppletag, kvp.Key, stringData);
							}
						}
					}

					if (closeTag)
						file.Save();
				}
				finally
				{
					if (closeTag)
						file.Dispose();
				}

				return retVal;
			}
		}

		/// <summary>
		/// Every requested ident appears in the result, mapped to null when absent. A duplicate
		/// ident makes Dictionary.Add throw. A stored MP4 value that isn't valid Base64 throws
		/// FormatException. A file passed in by the caller is left open.
		/// </summary>
		public override IDictionary<string, byte[]> LoadPrivateDatas(IEnumerable<string> idents, object tagLibFile = null)
		{
			lock (this)
			{
				TagLib.File file = tagLibFile as TagLib.File;
				bool closeTag = file == null;
				if (file == null)
					file = TagLib.File.Create(this.FilePath);
				try
				{
					Dictionary<string, byte[]> retVal = new Dictionary<string, byte[]>();
					foreach (string id in idents)
					{
						retVal.Add(id, null);
					}

					// Looked up without create, so a file without an ID3v2 tag falls through to
					// the Apple tag.
					TagLib.Id3v2.Tag id3v2 = (TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2, false);
					if (id3v2 != null)
					{
						//
						// MP3 (ID3 v2)
						//
						foreach (string id in idents)
						{
							TagLib.Id3v2.PrivateFrame frm = TagLib.Id3v2.PrivateFrame.Get(id3v2, id, false);
							if (frm != null)
							{
								retVal[id] = frm.PrivateData.Data;
							}
						}
					}
					else
					{
						TagLib.Mpeg4.AppleTag mp4tag = (TagLib.Mpeg4.AppleTag)file.GetTag(TagTypes.Apple, false);
						if (mp4tag != null)
						{
							//
							// MP4
							//
							foreach (string id in idents)
							{
								string data = mp4tag.GetDashBox(PrivateFrameIdents.MeanAppletag, id);
								if (!string.IsNullOrEmpty(data))
								{
									retVal[id] = Convert.FromBase64String(data);
								}
							}
						}
					}

					return retVal;
				}
				finally
				{
					if (closeTag)
						file.Dispose();
				}
			}
		}


		/// <summary>
		/// Saves an empty picture list and reads the tag back, which also clears the picture
		/// proposal's data.
		/// </summary>
		public override void DeletePicture()
		{
			lock (this)
			{
				using (TagLib.File file = TagLib.File.Create(this.FilePath))
				{
					file.Tag.Pictures = new TagLib.IPicture[0];
					file.Save();
					this.ReadFromTag(file.Tag);
				}
			}
		}

		/// <summary>
		/// The private entries vanish together with the tags, so HasOriginalData is reset after the
		/// tag is read back.
		/// </summary>
		public override void DeleteAllTagInformation()
		{
			lock (this)
			{
				using (TagLib.File file = TagLib.File.Create(this.FilePath))
				{
					file.RemoveTags(TagTypes.AllTags);
					file.Save();
					this.ReadFromTag(file.Tag);
					this.HasOriginalData = false;
				}
			}
		}

		public override MediaLocationType LocationType
		{
			get { return MediaLocationType.File; }
		}

		/// <summary>
		/// The path alone identifies the item, so two instances for the same path count as the same
		/// item.
		/// </summary>
		public override string UniqueIdentifier
		{
			get { return this.FilePath; }
		}

		public override bool CanStorePrivateData
		{
			get { return true; }
		}
	}
}
