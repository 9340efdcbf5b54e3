/*
 * Enumerations shared by the designer: drag operations, anchor points on a rectangle, and display
 * protocols.
 */
using System.ComponentModel;

namespace MosaicDesigner
{
	public enum DragType
	{
		Canceled		= -1,
		None			= 0,
		MoveTile		= 1,
		Select			= 2,
		RotateSelection = 3,
		MoveContent		= 4,
		SizeContent		= 5,
		RotateContent	= 6,
		Zoom			= 7
	}

	public enum RectAnchor
	{
		Invalid			= 0,
		/// <summary>
		/// Center and FirstCorner share 1, and LeftCtr and LastCorner share 9, so 1 to 9 covers all
		/// nine anchors.
		/// </summary>
		FirstCorner		= 1,
		Center			= 1,
		UpLeft			= 2,
		UpMid			= 3,
		UpRight			= 4,
		RightCtr		= 5,
		DownRight		= 6,
		DownMid			= 7,
		DownLeft		= 8,
		LeftCtr			= 9,
		LastCorner		= 9
	}

	public enum DisplayProtocol
	{
		INVALID				= 0,
		[Description("Mosaic")]
		Mosaic,
		[Description("Matrix")]
		Matrix,
		[Description("DHD")]
		DHD,
	}
}
