namespace Platform.Security
{
	/// <summary>
	/// One browser's forced/policy-installed extension: the browser name, the extension ID,
	/// and the update URL when present.
	/// </summary>
	/// <param name="Browser">Browser the extension is forced into (e.g. <c>Google Chrome</c>).</param>
	/// <param name="Id">Extension ID (32 chars a-p).</param>
	/// <param name="UpdateUrl">Update URL; may be empty.</param>
	public sealed record ForcedExtension ( string Browser, string Id, string UpdateUrl )
	{
	}
}
