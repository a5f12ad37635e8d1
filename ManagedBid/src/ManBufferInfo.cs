/// <summary>
/// Managed copy of one frame's buffer number, frame count and timestamp, filled by CopyBufferInfo.
/// </summary>
public class ManBufferInfo
{
	// Methods
	public ManBufferInfo()
	{
		m_BufferNumber = 0;
		m_FrameCount = 0;
		m_TimeStamp = new BFTimeManaged();
	}
	
	// Fields
	public uint m_BufferNumber;
	public uint m_FrameCount;
	public BFTimeManaged m_TimeStamp;
}
