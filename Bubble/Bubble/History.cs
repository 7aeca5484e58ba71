/*
 * Accumulates log lines, one per Push, and copies the whole text to the NGUI clipboard on request,
 * returning it.
 */
using System.Linq;
using System.Text;

namespace Bubble
{
	public class History : BubbleObjectBase
	{
		StringBuilder history = new StringBuilder();

		public void Push(string log) {
			history.Append(log + "\n");
		}

		public void Clear() {
			history = new StringBuilder();
		}

		public string ToClipboard() {
			return NGUITools.clipboard = history.ToString();
		}
	}
}
