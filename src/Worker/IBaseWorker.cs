using ALDATO.EcoSystem;

namespace ALDATO.Worker
{
	/// <summary>
	/// A worker that the engine finds by its Worker attribute and runs on each media item.
	/// </summary>
	public interface IBaseWorker
	{
		ProceedingResult Process(IJob job, IMediaItem mediaItem);
		ProceedingResult PostProcess(IJob job, IMediaItem mediaItem);
	}

	/// <summary>
	/// A worker that also does work after all items passed it.
	/// </summary>
	public interface IBaseWorkerEx : IBaseWorker
	{
	}

	/// <summary>
	/// A worker that adds service ids (UIDs) to the items.
	/// </summary>
	public interface IWorkerGenUID : IBaseWorker
	{
	}

	/// <summary>
	/// A worker that finds cover pictures.
	/// </summary>
	public interface IWorkerCoverArt : IBaseWorker
	{
	}
}
