/*
 * Holds a project's name, set in the constructor and never changed.
 */
namespace BadgeMaker
{
	public class ProjectInfo
	{
		public ProjectInfo(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
