/*
 * Reports for macOS that the machine is never part of an Active Directory domain; the constructor
 * does no setup.
 */
using Utilities.Interfaces;

namespace Utilities.MacOS
{
	class CurrentEnvironment : ICurrentEnvironment
	{
		public CurrentEnvironment ()
		{
        }

        public bool isPartOfActiveDirectoryDomain
        {
            get
            {
                return false;
            }
        }

    }
}
