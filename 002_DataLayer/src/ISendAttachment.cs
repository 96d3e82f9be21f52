/*
 * Contract for a receiver that accepts attachment content as a byte array.
 */
namespace DataLayer
{
	public interface ISendAttachment
	{
		void SendBytes(byte[] bytes);
	}
}
