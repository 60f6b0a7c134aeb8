namespace BadgeMaker
{
	/// <summary>
	/// Where a card design's dynamic field takes its value from.
	/// </summary>
	public enum DataBindingSource
	{
		Column,
		CardSerialNumber,
		/// <summary>
		/// Filled from the job's special data once a status check is created, not from a record
		/// column.
		/// </summary>
		StatusCheckUrl,
	}
}
