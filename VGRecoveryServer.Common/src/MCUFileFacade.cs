using System.Linq;

namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Operations on one loaded JPEG addressed in MCU rows and columns; edits change the loaded
	/// data until SaveJPEGFile writes it out.
	/// </summary>
	public interface MCUFileFacade
	{
		/// <summary>
		/// Gets ImageProxy from loaded file
		/// </summary>
		/// <param name="renderType">Exports the MCUs and packed data from either actual displayed color or native</param>
		/// <param name="component">Color component - null for all</param>
		/// <returns>Returns stream buffer of the image</returns>
		object GetImage(MCURenderType renderType, int? component);
		/// <summary>
		/// Gets MCU dc values of a paticular component
		/// </summary>
		/// <param name="component">Color component</param>
		/// <param name="p1Y">Corner 1 MCU row</param>
		/// <param name="p1X">Corner 1 MCU col</param>
		/// <param name="p2Y">Corner 2 MCU row</param>
		/// <param name="p2X">Corner 2 MCU col</param>
		/// <param name="p3y">Corner 3 MCU row</param>
		/// <param name="p3x">Corner 3 MCU col</param>
		/// <param name="dcQuant">Quantitation Table of Component for calculating original dc values</param>
		/// <returns>MCU dc values of the MCUs</returns>
		object GetMCUDisplayValues(int component, int p1Y, int p1X, int p2Y, int p2X, int p3y, int p3x, out int dcQuant);
		/// <summary>
		/// DC values from the start MCU are applied to the specified region
		/// </summary>
		/// <param name="component">Color component</param>
		/// <param name="startY">Start MCU row</param>
		/// <param name="startX">Start MCU col</param>
		/// <param name="value">Corrected dc value of startY,startX</param>
		/// <returns>Returns 'true' if success</returns>
		bool UpdateDCValuesFromStartMCU(int component, int startY, int startX, int value);
		/// <summary>
		/// Auto correct color ranges of MCUs to 0..255 in displayed color
		/// </summary>
		/// <param name="y">Top-Left MCU row</param>
		/// <param name="x">Top-Left MCU col</param>
		/// <param name="length">Specifies the region of MCUs 0 -> whole image, >0 leftwards - >>0 to the image's bottomright</param>
		/// <returns>Returns 'true' if success</returns>
		bool AutoCorrectColorRange(int y, int x, int length);

		/// <summary>
		/// Save changes in the loaded file to target file
		/// </summary>
		/// <param name="targetFile">Path to target file</param>
		void SaveJPEGFile(string targetFile);
		/// <summary>
		/// Copy or move a region to another position in the image
		/// the region will be modified afterwards
		/// </summary>
		/// <param name="x1">Specifies the start col of region</param>
		/// <param name="y1">Specifies the start row of region</param>
		/// <param name="length">Specifies the region of MCUs 0 -> whole image, >0 leftwards - >>0 to the image's bottomright</param>
		/// <param name="x2">Specifies the start target col of region, if 'null' only dupplicate the region</param>
		/// <param name="y2">Specifies the start target row of region, if 'null' only dupplicate the region</param>
		/// <param name="overwrite">If the target region overlaps the source region, the move operation overwrites otherwise the region will not be moved</param>
		/// <returns>Returns 'true' respectively 'false'</returns>
		bool CloneMCUs(int x1, int y1, int length, int? x2, int? y2, bool overwrite);
		/// <summary>
		/// Delete all MCUs from x y position
		/// </summary>
		/// <param name="startY">Top-Left MCU row</param>
		/// <param name="startX">Top-Left MCU col</param>
		/// <param name="length">Specifies the region of MCUs 0 -> whole image, >0 leftwards - >>0 to the image's bottomright</param>
		bool DeleteMCUs(int startY, int startX, int length);
	}
}
