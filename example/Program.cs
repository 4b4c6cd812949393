// The start of the back end: a console program that plays the window's part. It reads the tags of
// the files named on its command line and hands them to the engine as one job.
using System;
using System.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;

static class Program
{
	static void Main(string[] args)
	{
		MessageToGuiProxy.Message += m => Console.WriteLine("{0}: {1} {2}", m.IsError ? "error" : "message", m.MsgIdent, string.Join(", ", m.Args ?? new object[0]));

		var items = args.Where(MediaItemFileBase.CanHandleFileFormat).Select(a => new MediaItemFile(a)).ToList();
		foreach (var item in items)
		{
			item.ReadMediaInfos();
			var error = item.GetDataIntf<IError>();
			if (error != null)
			{
				Console.WriteLine("{0}: {1}", item.FileName, error.Message);
				continue;
			}
			var tag = item._TagCurrent;
			Console.WriteLine("{0} ({1}): {2}, track {3}/{4}, {5}, {6}, original data kept: {7}", item.FileName, item.FileSize, item.ArtTitAlb, tag.TrackNum, tag.TrackCount, tag.Year, tag.Genre, item.HasOriginalData);
		}

		var job = new Job(items);
		try
		{
			ProcessWorker.Instance(true).ProcessJob(job, WrkProcessMediaFiles.ID);
			foreach (var item in items)
				Console.WriteLine("{0}: {1}", item.FileName, item.State);
		}
		catch (OperationCanceledException)
		{
			Console.WriteLine("The job did not start.");
		}
		catch (Exception e)
		{
			Console.WriteLine("The licence service could not be asked: {0}", e.GetBaseException().Message);
		}
	}
}
