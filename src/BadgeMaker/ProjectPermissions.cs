namespace BadgeMaker
{
	/// <summary>
	/// The current user's rights in a project, granted by the project store.
	/// </summary>
	public class ProjectPermissions
	{
	}
}
