/// <summary>
/// Contract for bottle styles that expose a NameKey string.
/// </summary>
public interface IBottleStyle
{
	string NameKey { get; }
}
