namespace ALDATO.Data.ALDATO
{
	/// <summary>
	/// Cache entry types of the project's own service; kept out of the cloud cache.
	/// </summary>
	public class ALDATOTagData
	{
	}

	public class FpCode
	{
	}
}
