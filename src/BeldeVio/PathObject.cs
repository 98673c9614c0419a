/*
 * Splits a path at its last separator into directory and name, or holds the two given separately,
 * and joins them back. For "a/b/c.txt", Directory is "a/b" and Name is "c.txt". A path without a
 * separator gives an empty Directory, so FullPath then begins with the separator.
 */
namespace BeldeVio
{
	public class PathObject
	{
		public PathObject(string path)
		{
			Initialize(path);
		}

		public PathObject(string dir, string name)
		{
			m_dir = dir;
			m_name = name;
		}

		private void Initialize(string path)
		{
			int idx = path.LastIndexOf(s_sSeparator);
			if (idx < 0)
			{
				m_dir = string.Empty;
				m_name = path;
				return;
			}
			m_dir = path.Substring(0, idx);
			m_name = path.Substring(idx + 1);
		}

		public string Directory
		{
			get
			{
				return m_dir;
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public string FullPath
		{
			get
			{
				return Directory + s_sSeparator + Name;
			}
		}

		// member
		private string m_dir;
		private string m_name;

		private static readonly string s_sSeparator = HuaweiUtility.s_sPathSeperator;
	}
}
