/*
 * Holds one mutable static flag shared process-wide, initially false.
 */
namespace PridaRen.PolyReport
{
	static class PolyReportVar
	{
		internal static bool BottomOrigin = false;
	}
}
