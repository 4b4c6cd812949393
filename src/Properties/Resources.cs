using System.Resources;

namespace ALDATO.Properties
{
	/// <summary>
	/// The back end's resources (Resources.resx). Secret, the key of the secure keys, ships
	/// without a value.
	/// </summary>
	internal static class Resources
	{
		static readonly ResourceManager resourceManager = new ResourceManager("ALDATO.Properties.Resources", typeof(Resources).Assembly);

		internal static string Secret
		{
			get { return resourceManager.GetString("Secret"); }
		}
	}
}
