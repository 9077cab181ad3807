/// <summary>
/// Runs a window message loop; Win32MessagePump blocks until a quit message arrives.
/// </summary>
public interface IMessagePump
{
	void PumpMessages();
}
