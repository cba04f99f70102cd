/*
 * Exposes a command's outcome; being covariant, a result can be read as a base type.
 */
namespace Jalsatro.WinClient.Business
{
	public interface ICommandResult<out T>
	{
		T Result { get; }
	}
}
