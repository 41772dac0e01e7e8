/*
 * Internal enum with two values: MIN is 1 and MAX is 2.
 */
namespace OpenNETCF.Win32
{
    internal enum GDTR : int
	{
		MIN = 1,
		MAX = 2
	}
}
