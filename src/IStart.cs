/*
 * Contract for a module the launcher starts, handed an XML document.
 */
using System.Xml;

namespace Obromex.Wrapper
{
	public interface IStart
	{
		void Start(XmlDocument xml);
	}
}
