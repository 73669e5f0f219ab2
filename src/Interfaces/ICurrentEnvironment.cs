/*
 * Contract exposing one read-only flag for Active Directory domain membership.
 */
namespace Utilities.Interfaces
{
	public interface ICurrentEnvironment
	{
		bool isPartOfActiveDirectoryDomain { get; }
	}
}
