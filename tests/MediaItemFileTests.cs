/*
 * Tests MediaItemFile against fresh copies of the sample files. ReadMediaInfos fills the current
 * and original tags and picture, and SaveProposals writes a proposal's used fields and a picture
 * back through TagLib. Private data goes into ID3v2 private frames, or into Apple dash boxes for
 * MP4, and the delete and restore calls undo changes. Both Values overloads flatten a tag into one
 * pipe-joined string, so an item's proposal and the file's TagLib tag compare against Tagged.
 * Theories repeat each check for MP3, MP4 and WAV.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using ALDATO.Data;
using ALDATO.EcoSystem;
using TagLib;
using Xunit;

namespace ALDATO.Tests
{
	/// <summary>
	/// The media file jobs on copies of tests/Data: media-tagged.mp3 (ID3v2 + ID3v1; a 40x40 picture
	/// of type Other before the 800x640 front cover), media-tagged.mp4 (Apple tag, AAC) and
	/// media-tagged.wav (ID3v2 chunk) carry the same tags; media-damaged.mp3 is text.
	/// </summary>
	public class MediaItemFileTests
	{
		/// <summary>
		/// The fields run Title|Artist|Album|Genre|Comments|Lyrics|TrackNum|TrackCount|Year, in the
		/// order both Values overloads join them.
		/// </summary>
		const string Tagged = "Harbour|Tidewater|Shorelines|Folk|Calm|La-la|3|12|2001";

		static MediaItemFile Read(string name)
		{
			var item = new MediaItemFile(TestEnv.Copy(name));
			item.ReadMediaInfos();
			return item;
		}

		static string Values(ITagProposal tag)
		{
			return string.Join("|", tag.Title, tag.Artist, tag.Album, tag.Genre, tag.Comments, tag.Lyrics, tag.TrackNum, tag.TrackCount, tag.Year);
		}

		static string Values(Tag tag)
		{
			// TagLib's FirstPerformer and FirstGenre stand against the proposal's Artist and
			// Genre.
			return string.Join("|", tag.Title, tag.FirstPerformer, tag.Album, tag.FirstGenre, tag.Comment, tag.Lyrics, tag.Track, tag.TrackCount, tag.Year);
		}

		/// <summary>
		/// Encodes a green bitmap of the given size as JPEG, giving cover bytes that differ from
		/// the ones in the file.
		/// </summary>
		static byte[] Jpeg(int width, int height)
		{
			using (var bitmap = new Bitmap(width, height))
			using (var stream = new MemoryStream())
			{
				// The Graphics is disposed before Save, so the fill is finished when the bitmap is
				// encoded.
				using (Graphics g = Graphics.FromImage(bitmap))
					g.Clear(Color.Green);
				bitmap.Save(stream, ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}

		[Theory]
		[InlineData("media-tagged.mp3")]
		[InlineData("media-tagged.mp4")]
		[InlineData("media-tagged.wav")]
		public void ReadMediaInfos(string name)
		{
			var item = Read(name);

			Assert.Empty(item.GetDataIntfs<IError>());
			Assert.True(item.TagExists);
			// False because no backup has been written to these copies yet.
			Assert.False(item.HasOriginalData);
			Assert.Equal(Tagged, Values(item._TagCurrent));
			Assert.Equal(Tagged, Values(item._TagOriginal));
			// Built as Artist-Title (Album).
			Assert.Equal("Tidewater-Harbour (Shorelines)", item.ArtTitAlb);
			// the front cover, not the first picture, resized to C_MaxPictureSize
			using (var image = Image.FromStream(new MemoryStream(item._PictureOriginal.PictureData)))
				Assert.Equal(new Size(JobOptions.C_MaxPictureSize, JobOptions.C_MaxPictureSize * 4 / 5), image.Size);
		}

		[Fact]
		public void DamagedFile()
		{
			var item = Read("media-damaged.mp3");

			// Reading the damaged file adds one error; the failed save below must add a second
			// one.
			Assert.Single(item.GetDataIntfs<IError>());
			Assert.False(item.TagExists);
			Assert.Null(item._TagOriginal);
			Assert.Null(item._PictureOriginal);

			item.SaveProposals(new IDataIntfBase[] { new TagProposal { Title = "Tide" } });
			Assert.Equal(ProcessState.Failed, item.State);
			Assert.Equal(2, item.GetDataIntfs<IError>().Count());
		}

		[Theory]
		[InlineData("media-tagged.mp3")]
		[InlineData("media-tagged.mp4")]
		[InlineData("media-tagged.wav")]
		public void SaveProposals(string name)
		{
			var item = Read(name);
			byte[] cover = Jpeg(30, 20);
			var tag = new TagProposal
			{
				Title = "Tide", Artist = "Keeper", Album = "Unused", Genre = "Unused", Comments = "Unused", Lyrics = "Unused",
				TrackNum = 5, TrackCount = 99, Year = 1999,
				UseAlbum = false, UseGenre = false, UseComments = false, UseLyrics = false, UseTrackCount = false
			};
			var picture = new PictureProposal(ALDATO.Data.PictureType.FrontCover, cover, InfoSource.CoverArtArchive, null);

			item.SaveProposals(new IDataIntfBase[] { tag, picture });

			// Title, Artist, TrackNum and Year come from the proposal; fields whose Use flag is
			// false keep the file's values, so TrackCount stays 12 rather than 99.
			const string saved = "Tide|Keeper|Shorelines|Folk|Calm|La-la|5|12|1999";
			Assert.Equal(ProcessState.Success, item.State);
			Assert.Empty(item.GetDataIntfs<IError>());
			Assert.Equal(saved, Values(item._TagCurrent));
			Assert.Equal(cover, item._PictureOriginal.PictureData);
			using (var file = TagLib.File.Create(item.FilePath))
			{
				Assert.Equal(saved, Values(file.Tag));
				IPicture written = file.Tag.Pictures.Single();
				Assert.Equal(cover, written.Data.Data);
				// For MP3 both tags remain and the ID3v1 title is updated; the picture is expected
				// as type Other even though the proposal gives FrontCover. The ID3v2 frame ids
				// must come out in ordinal order.
				if (name.EndsWith(".mp3"))
				{
					Assert.Equal(TagTypes.Id3v2 | TagTypes.Id3v1, file.TagTypes);
					Assert.Equal("Tide", file.GetTag(TagTypes.Id3v1).Title);
					Assert.Equal(TagLib.PictureType.Other, written.Type);
					Assert.Equal("image/jpeg", written.MimeType);
					var ids = ((TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2)).GetFrames().Select(f => f.FrameId.ToString()).ToList();
					Assert.Equal(ids.OrderBy(id => id, StringComparer.Ordinal), ids);
				}
				else if (name.EndsWith(".mp4"))
					Assert.Equal(TagTypes.Apple, file.TagTypes);
			}
			// A new item reading the saved file finds the backup, an XML copy of the original tag
			// holding the old title.
			var reread = new MediaItemFile(item.FilePath);
			reread.ReadMediaInfos();
			Assert.True(reread.HasOriginalData);
			Assert.Contains("<Title>Harbour</Title>", Encoding.UTF8.GetString(reread.LoadPrivateData(PrivateFrameIdents.Backup)));
		}

		[Fact]
		public void SaveProposalsFails()
		{
			var item = Read("media-tagged.mp3");

			// an open reader keeps TagLib from writing the file
			using (new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				item.SaveProposals(new IDataIntfBase[] { new TagProposal { Title = "Tide" } });

			Assert.Equal(ProcessState.Failed, item.State);
			Assert.Single(item.GetDataIntfs<IError>());
			Assert.Equal(Tagged, Values(item._TagCurrent));
			Assert.False(item.HasOriginalData);
		}

		[Theory]
		[InlineData("media-tagged.mp3")]
		[InlineData("media-tagged.mp4")]
		[InlineData("media-tagged.wav")]
		public void PrivateDatas(string name)
		{
			var item = Read(name);
			byte[] first = { 1, 2, 0, 255 };

			// SavePrivateDatas is expected to return false here. Loading returns an entry for
			// every asked key, with null for one that was never stored.
			Assert.False(item.SavePrivateDatas(new Dictionary<string, byte[]> { { "A", first }, { "B", new byte[] { 7 } } }));
			IDictionary<string, byte[]> loaded = item.LoadPrivateDatas(new[] { "A", "B", "C" });
			Assert.Equal(new[] { "A", "B", "C" }, loaded.Keys.OrderBy(k => k));
			Assert.Equal(first, loaded["A"]);
			Assert.Equal(new byte[] { 7 }, loaded["B"]);
			Assert.Null(loaded["C"]);
			using (var file = TagLib.File.Create(item.FilePath))
			{
				if (name.EndsWith(".mp4"))
					Assert.Equal(Convert.ToBase64String(first), ((TagLib.Mpeg4.AppleTag)file.GetTag(TagTypes.Apple)).GetDashBox(PrivateFrameIdents.MeanAppletag, "A"));
				else
					Assert.Equal(first, TagLib.Id3v2.PrivateFrame.Get((TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2), "A", false).PrivateData.Data);
				Assert.Equal(Tagged, Values(file.Tag));
			}

			// Saving null removes the entry and returns true when one existed; for the absent C it
			// returns false.
			Assert.True(item.SavePrivateData("A", null));
			Assert.Null(item.LoadPrivateData("A"));
			Assert.Equal(new byte[] { 7 }, item.LoadPrivateData("B"));
			Assert.False(item.SavePrivateData("C", null));
			Assert.Null(item.LoadPrivateData("C"));
		}

		[Theory]
		[InlineData("media-tagged.mp3")]
		[InlineData("media-tagged.mp4")]
		[InlineData("media-tagged.wav")]
		public void DeletePictureAndAllTags(string name)
		{
			var item = new MediaItemFile(TestEnv.Copy(name));
			// The backup is written before ReadMediaInfos, so the read sees HasOriginalData.
			item.SavePrivateData(PrivateFrameIdents.Backup, new byte[] { 1 });
			item.ReadMediaInfos();
			Assert.True(item.HasOriginalData);

			// Removes the pictures from the file but leaves the tags; the item's picture data
			// becomes null.
			item.DeletePicture();
			using (var file = TagLib.File.Create(item.FilePath))
			{
				Assert.Empty(file.Tag.Pictures);
				Assert.Equal(Tagged, Values(file.Tag));
			}
			Assert.Null(item._PictureOriginal.PictureData);

			// Clears the tags, the backup private data and HasOriginalData together.
			item.DeleteAllTagInformation();
			using (var file = TagLib.File.Create(item.FilePath))
				Assert.Null(file.Tag.Title);
			Assert.Null(item.LoadPrivateData(PrivateFrameIdents.Backup));
			Assert.False(item.HasOriginalData);
			Assert.Null(item._TagCurrent.Title);
		}

		[Fact]
		public void RestoreOriginal()
		{
			var item = Read("media-tagged.mp3");
			// UseProposals and the direct edit change only the item's current tag; RestoreOriginal
			// must bring back both Tagged and ArtTitAlb.
			item.UseProposals(new IDataIntfBase[] { new TagProposal { Title = "Edited" } });
			item._TagCurrent.Album = "Edited";

			item.RestoreOriginal();

			Assert.Equal(Tagged, Values(item._TagCurrent));
			Assert.Equal("Tidewater-Harbour (Shorelines)", item.ArtTitAlb);
		}

		[Fact]
		public void FileFacts()
		{
			// The extension match ignores case, and a path must have a dot before the extension,
			// so a bare "mp3" fails.
			Assert.True(MediaItemFileBase.CanHandleFileFormat("a.MP3"));
			Assert.True(MediaItemFileBase.CanHandleFileFormat("/music/b.Mp4"));
			Assert.True(MediaItemFileBase.CanHandleFileFormat("c.wav"));
			Assert.False(MediaItemFileBase.CanHandleFileFormat("mp3"));
			Assert.False(MediaItemFileBase.CanHandleFileFormat("a.ogg"));
			Assert.False(MediaItemFileBase.CanHandleFileFormat("a.mp"));

			string path = TestEnv.Copy("media-tagged.mp3");
			var item = new MediaItemFile(path);
			Assert.Equal("media-tagged.mp3", item.FileName);
			Assert.Equal(".mp3", item.FileExtension);
			// Sizes are shown in KB with one decimal, while the 70-byte damaged file is shown in
			// bytes.
			Assert.Equal(string.Format("{0:0.0} KB", new FileInfo(path).Length / 1024.0), item.FileSize);
			Assert.Equal("70 B", new MediaItemFile(TestEnv.Copy("media-damaged.mp3")).FileSize);

			Bitmap icon = item.FileIcon;
			// The icon may be null for an existing file, but must be null for a missing one.
			Assert.True(icon == null || icon.Width > 0);
			Assert.Null(new MediaItemFile(path + ".missing").FileIcon);
		}

		[Fact]
		public void DoMessage()
		{
			var received = new List<string>();
			Action<MessageToGuiEventArgs> first = e => received.Add("1:" + e.MsgIdent + e.IsError + string.Join(",", e.Args));
			Action<MessageToGuiEventArgs> second = e => received.Add("2:" + e.MsgIdent + e.IsError + string.Join(",", e.Args));
			MessageToGuiProxy.Message += first;
			MessageToGuiProxy.Message += second;
			try
			{
				// Both handlers get the call in the order they subscribed, each with the error
				// flag and the arguments.
				MessageToGuiProxy.DoMessage(true, "MSG", 3, "x");
			}
			finally
			{
				MessageToGuiProxy.Message -= first;
				MessageToGuiProxy.Message -= second;
			}
			// Raised after both handlers were removed, so nothing more may be added to received.
			MessageToGuiProxy.DoMessage(false, "MSG");

			Assert.Equal(new[] { "1:MSGTrue3,x", "2:MSGTrue3,x" }, received);
		}
	}
}
