using System.Collections.Generic;

namespace QuaneVex.Agents.IntelRAIDStatusAgent
{
	/// <summary>One VROC controller from the CLI output with its arrays.</summary>
	public class Controller
	{
		public string Name { get; set; } = string.Empty;
		public List<Array> Arrays { get; } = new List<Array>();
	}

	/// <summary>One VROC array with its volumes and disks.</summary>
	public class Array
	{
		public string Name { get; set; } = string.Empty;
		public List<Volume> Volumes { get; } = new List<Volume>();
		public List<Disk> Disk { get; } = new List<Disk>();
	}

	/// <summary>One end device (disk) of a VROC array.</summary>
	public class Disk
	{
		public string ID { get; set; } = string.Empty;
		public string Type { get; set; } = string.Empty;
		public string Status { get; set; } = string.Empty;
	}
}
