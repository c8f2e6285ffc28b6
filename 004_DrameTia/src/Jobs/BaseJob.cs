/*
 * Declares an empty internal job class with no members.
 */
using PridaNor.ConfigFileManagement;
using PridaNor.Helpers;
using DrameTia.Database;
using DrameTia.JSONDataOutput;

namespace DrameTia.Jobs
{
	class BaseJob
	{
	}
}
