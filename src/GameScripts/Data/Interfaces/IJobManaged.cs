/// <summary>
/// Managed safe version of JobEntity. Will be executed on main thread only
/// </summary>
public interface IJobManaged
{
	/// <summary>
	/// Main-thread only, so Execute may touch managed objects and Unity APIs.
	/// </summary>
	void Execute();
}
