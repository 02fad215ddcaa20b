using System;

namespace Belnenex
{
	/// <summary>
	/// The history of a session
	/// </summary>
	public sealed record Query(string Question, string QuestionWithContext, string Answer, string Followup, DateTimeOffset Timestamp) { }
}
