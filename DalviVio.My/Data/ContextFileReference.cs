using System;

namespace DalviVio.My.Data
{
	/// <summary>
	/// The value of a FILE context parameter: a file on disk and what the context says of it.
	/// </summary>
	public class ContextFileReference
	{
		public String Name { get; set; }

		public String Path { get; set; }

		public String ContentType { get; set; }

		public String Description { get; set; }

		public String OriginalPath { get; set; }

		public DateTime DateLastModified { get; set; }

		public double Size { get; set; }
	}
}
