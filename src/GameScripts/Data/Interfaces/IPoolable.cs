/// <summary>
/// Contract for pooled objects, which expose a single Recycle method.
/// </summary>
public interface IPoolable
{
	void Recycle();
}
