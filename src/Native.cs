/*
 * Exposes the native PDFium library to managed code as P/Invoke declarations. The declarations
 * cover loading, creating and saving documents, rendering pages into bitmaps, editing page
 * objects, reading text, fonts and images, driving form fields, and reading annotations. Every
 * document, page, text page, bitmap, font, form and annotation is passed around as an opaque nint
 * handle, and the caller must release it with its matching close or destroy call. The sequential
 * structs copy PDFium's native layouts field for field, so their field order must not change.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Pdf;

public static class Native
{
	/// <summary>
	/// The runtime resolves this name by probing, so on Windows it loads pdfium.dll, and every
	/// import below shares it.
	/// </summary>
	const string Dll = "pdfium";

	/// <summary>
	/// FPDF_InitLibrary has to run once before any other call in this class.
	/// </summary>
	[DllImport(Dll)] public static extern void FPDF_InitLibrary();
	/// <summary>
	/// PDFium reads this buffer on demand, so the memory must stay pinned until FPDF_CloseDocument.
	/// The password array is passed as a raw pointer with no terminator added, so the caller must
	/// append a zero byte itself.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, byte[] password);
	[DllImport(Dll)] public static extern nint FPDF_CreateNewDocument();
	[DllImport(Dll)] public static extern void FPDF_CloseDocument(nint doc);
	[DllImport(Dll)] public static extern uint FPDF_GetLastError();

	/// <summary>
	/// Compared with FPDF_GetLastError after a load returns zero, to tell a wrong or missing
	/// password apart from other failures.
	/// </summary>
	public const uint FPDF_ERR_FILE = 2, FPDF_ERR_FORMAT = 3, FPDF_ERR_PASSWORD = 4, FPDF_ERR_SECURITY = 5;

	[DllImport(Dll)] public static extern int FPDF_GetPageCount(nint doc);
	[DllImport(Dll)] public static extern nint FPDF_LoadPage(nint doc, int index);
	[DllImport(Dll)] public static extern void FPDF_ClosePage(nint page);

	[DllImport(Dll)] public static extern float FPDF_GetPageWidthF(nint page);
	[DllImport(Dll)] public static extern float FPDF_GetPageHeightF(nint page);
	/// <summary>
	/// This fills the size from the document without loading the page, and returns zero when the
	/// index is out of range.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDF_GetPageSizeByIndexF(nint doc, int index, out SizeF size);

	/// <summary>
	/// Rotation is counted in quarter turns clockwise, 0 to 3.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFPage_GetRotation(nint page);
	[DllImport(Dll)] public static extern void FPDFPage_SetRotation(nint page, int rotate);

	[DllImport(Dll)] public static extern void FPDFPage_Delete(nint doc, int index);
	/// <summary>
	/// The indices must be unique and in range. After they are removed, dest is their new starting
	/// position, and a return value of zero means nothing moved.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe int FPDF_MovePages(nint doc, int* indices, nuint length, int dest);
	/// <summary>
	/// A null indices pointer imports every page of src, and index is the insertion position in
	/// dest.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe int FPDF_ImportPagesByIndex(nint dest, nint src, int* indices, nuint length, int index);
	[DllImport(Dll)] public static extern int FPDF_CopyViewerPreferences(nint dest, nint src);
	[DllImport(Dll)] public static extern int FPDF_GetSecurityHandlerRevision(nint doc);

	/// <summary>
	/// When scan0 is zero, PDFium allocates the pixel buffer itself and picks the stride.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFBitmap_CreateEx(int w, int h, int format, nint scan0, int stride);
	/// <summary>
	/// The colour is packed as 32-bit ARGB.
	/// </summary>
	[DllImport(Dll)] public static extern void FPDFBitmap_FillRect(nint bmp, int l, int t, int w, int h, uint color);
	[DllImport(Dll)] public static extern void FPDFBitmap_Destroy(nint bmp);
	[DllImport(Dll)] public static extern void FPDF_RenderPageBitmap(nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);
	/// <summary>
	/// These bits are combined into the flags argument of the render and form-draw calls.
	/// </summary>
	public const int FPDF_ANNOT = 0x01;
	public const int LcdText = 0x02;
	/// <summary>
	/// The rectangle and rotation must be the same ones used to render the page, or the mapped
	/// point lands in the wrong place.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDF_DeviceToPage(nint page, int x, int y, int w, int h, int rotate, int dx, int dy, out double px, out double py);

	/// <summary>
	/// Version must be 1. PDFium calls WriteBlock with a pointer to this struct, a data pointer and
	/// a size, and treats a zero return as a failed write.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] public unsafe struct FileWrite { public int Version; public nint WriteBlock; }
	[DllImport(Dll)] public static extern unsafe int FPDF_SaveAsCopy(nint doc, FileWrite* write, uint flags);

	/// <summary>
	/// The new page is inserted at index with a size in points, and its handle still has to be
	/// closed with FPDF_ClosePage.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFPage_New(nint doc, int index, double w, double h);
	[DllImport(Dll)] public static extern void FPDFPage_InsertObject(nint page, nint obj);
	/// <summary>
	/// Objects that are inserted or changed only reach the saved file once the page content has
	/// been regenerated.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFPage_GenerateContent(nint page);

	[DllImport(Dll)] public static extern int FPDFPage_CountObjects(nint page);
	[DllImport(Dll)] public static extern nint FPDFPage_GetObject(nint page, int index);
	[DllImport(Dll)] public static extern int FPDFPageObj_GetType(nint obj);

	/// <summary>
	/// The font name is marshalled as a NUL-terminated ANSI string, and the text as UTF-16.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFPageObj_NewTextObj(nint doc, [MarshalAs(UnmanagedType.LPStr)] string font, float size);
	[DllImport(Dll)] public static extern int FPDFText_SetText(nint obj, [MarshalAs(UnmanagedType.LPWStr)] string text);
	/// <summary>
	/// Each colour component ranges from 0 to 255.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
	[DllImport(Dll)] public static extern int FPDFPageObj_SetStrokeColor(nint obj, uint r, uint g, uint b, uint a);
	[DllImport(Dll)] public static extern int FPDFPageObj_SetStrokeWidth(nint obj, float w);
	[DllImport(Dll)] public static extern int FPDFPageObj_SetLineJoin(nint obj, int join);
	[DllImport(Dll)] public static extern int FPDFPageObj_SetLineCap(nint obj, int cap);
	/// <summary>
	/// The given matrix is multiplied onto the object's current one rather than replacing it.
	/// </summary>
	[DllImport(Dll)] public static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);

	[DllImport(Dll)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
	[DllImport(Dll)] public static extern int FPDFPath_MoveTo(nint path, float x, float y);
	[DllImport(Dll)] public static extern int FPDFPath_LineTo(nint path, float x, float y);
	/// <summary>
	/// A fillmode of 0 means no fill, 1 means alternate and 2 means winding, and a nonzero stroke
	/// draws the outline.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFPath_SetDrawMode(nint path, int fillmode, int stroke);

	[DllImport(Dll)] public static extern nint FPDFPageObj_NewImageObj(nint doc);
	[DllImport(Dll)] public static extern void FPDFPageObj_Destroy(nint obj);
	[DllImport(Dll)] public static extern unsafe int FPDFImageObj_SetBitmap(nint* pages, int count, nint obj, nint bitmap);
	/// <summary>
	/// This mirrors the native file-access struct. PDFium calls GetBlock with Param, a position, a
	/// buffer and a size to read Length bytes in total.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] public unsafe struct FileAccess { public uint Length; public nint GetBlock; public nint Param; }
	/// <summary>
	/// The inline variant reads all of the JPEG data during the call, so the FileAccess and its
	/// source can be released afterwards.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe int FPDFImageObj_LoadJpegFileInline(nint* pages, int count, nint obj, FileAccess* file);
	/// <summary>
	/// An image object fills the unit square, so a and d scale it to its width and height in
	/// points, and e and f place it.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFImageObj_SetMatrix(nint obj, double a, double b, double c, double d, double e, double f);

	/// <summary>
	/// A text page must be closed with FPDFText_ClosePage before its page is closed.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFText_LoadPage(nint page);
	[DllImport(Dll)] public static extern void FPDFText_ClosePage(nint tp);
	[DllImport(Dll)] public static extern int FPDFText_CountChars(nint tp);
	/// <summary>
	/// The buffer needs room for count + 1 UTF-16 units because a terminating NUL is written, and
	/// the return value includes that NUL.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe int FPDFText_GetText(nint tp, int start, int count, char* buffer);
	[DllImport(Dll)] public static extern uint FPDFText_GetUnicode(nint tp, int i);
	/// <summary>
	/// Generated characters are spaces and line breaks that PDFium infers, so they have no text
	/// object of their own.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFText_IsGenerated(nint tp, int i);
	[DllImport(Dll)] public static extern nint FPDFText_GetTextObject(nint tp, int i);
	/// <summary>
	/// The field order Left, Top, Right, Bottom matches the native rectangle. In page space Top is
	/// greater than Bottom.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)] public struct RectF { public float Left, Top, Right, Bottom; }
	[DllImport(Dll)] public static extern int FPDFText_GetLooseCharBox(nint tp, int i, out RectF rect);
	[DllImport(Dll)] public static extern int FPDFText_GetCharOrigin(nint tp, int i, out double x, out double y);
	[StructLayout(LayoutKind.Sequential)] public struct Matrix
	{
		public float A, B, C, D, E, F;
		/// <summary>
		/// Composes this matrix followed by n in row-vector form, so transforming a point by the
		/// result equals applying this matrix and then n. For example, a translation with E = 10,
		/// composed with a scale where n.A = n.D = 2, gives A = D = 2 and E = 20. The point (1, 0)
		/// then maps to 22, which is (1 + 10) × 2.
		/// </summary>
		public readonly Matrix Maal(Matrix n) =>
			new() { A = A * n.A + B * n.C, B = A * n.B + B * n.D, C = C * n.A + D * n.C, D = C * n.B + D * n.D, E = E * n.A + F * n.C + n.E, F = E * n.B + F * n.D + n.F };
	}
	[DllImport(Dll)] public static extern int FPDFText_GetMatrix(nint tp, int i, out Matrix m);

	/// <summary>
	/// The text object keeps ownership of the returned font, so it must not be passed to
	/// FPDFFont_Close.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFTextObj_GetFont(nint obj);
	/// <summary>
	/// The size is in text space, and the visible size also depends on the object's matrix scale.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFTextObj_GetFontSize(nint obj, out float size);
	[DllImport(Dll)] public static extern int FPDFTextObj_GetTextRenderMode(nint obj);
	[DllImport(Dll)] public static extern int FPDFTextObj_SetTextRenderMode(nint obj, int mode);

	[DllImport(Dll)] public static extern nint FPDFPageObj_CreateTextObj(nint doc, nint font, float size);
	/// <summary>
	/// The returned font must be released with FPDFFont_Close once the text objects that use it
	/// exist.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe nint FPDFText_LoadFont(nint doc, byte* data, uint size, int type, int cid);
	[DllImport(Dll)] public static extern void FPDFFont_Close(nint font);
	/// <summary>
	/// The return value is the byte length needed including the NUL, so a first call with a null
	/// buffer gives the size to allocate.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe nuint FPDFFont_GetBaseFontName(nint font, byte* buffer, nuint length);
	[DllImport(Dll)] public static extern int FPDFFont_GetFlags(nint font);
	[DllImport(Dll)] public static extern int FPDFFont_GetWeight(nint font);
	[DllImport(Dll)] public static extern int FPDFFont_GetIsEmbedded(nint font);
	[DllImport(Dll)] public static extern int FPDFFont_GetGlyphWidth(nint font, uint glyph, float size, out float width);

	[DllImport(Dll)] public static extern int FPDFPageObj_GetMatrix(nint obj, out Matrix m);
	[DllImport(Dll)] public static extern int FPDFPageObj_SetMatrix(nint obj, in Matrix m);
	/// <summary>
	/// The bounds are in page coordinates, in the order left, bottom, right, top.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFPageObj_GetBounds(nint obj, out float l, out float b, out float r, out float t);
	[DllImport(Dll)] public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
	[DllImport(Dll)] public static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);
	[DllImport(Dll)] public static extern int FPDFPageObj_GetStrokeWidth(nint obj, out float w);

	[DllImport(Dll)] public static extern int FPDFFormObj_CountObjects(nint form);
	[DllImport(Dll)] public static extern nint FPDFFormObj_GetObject(nint form, uint index);

	/// <summary>
	/// The returned bitmap is a new object that the caller must free with FPDFBitmap_Destroy.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFImageObj_GetBitmap(nint obj);
	[DllImport(Dll)] public static extern int FPDFImageObj_GetImagePixelSize(nint obj, out uint w, out uint h);
	/// <summary>
	/// Rows lie stride bytes apart, which can be more than the width times the bytes per pixel.
	/// </summary>
	[DllImport(Dll)] public static extern nint FPDFBitmap_GetBuffer(nint bmp);
	[DllImport(Dll)] public static extern int FPDFBitmap_GetWidth(nint bmp);
	[DllImport(Dll)] public static extern int FPDFBitmap_GetHeight(nint bmp);
	[DllImport(Dll)] public static extern int FPDFBitmap_GetStride(nint bmp);
	[DllImport(Dll)] public static extern int FPDFBitmap_GetFormat(nint bmp);

	/// <summary>
	/// This layout matches the native form-fill struct through JsPlatform, the field set PDFium
	/// reads for Version 1. Unused callbacks are left zero.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FormFillInfo
	{
		public int Version;
		public nint Release, Invalidate, OutputSelectedRect, SetCursor, SetTimer, KillTimer,
			GetLocalTime, OnChange, GetPage, GetCurrentPage, GetRotation, ExecuteNamedAction,
			SetTextFieldFocus, DoURIAction, DoGoToAction, JsPlatform;
	}
	/// <summary>
	/// PDFium keeps the info pointer, so the struct must stay at a fixed address until
	/// FPDFDOC_ExitFormFillEnvironment.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe nint FPDFDOC_InitFormFillEnvironment(nint doc, FormFillInfo* info);
	[DllImport(Dll)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
	/// <summary>
	/// Every page loaded while a form environment exists needs this call, and a matching
	/// FORM_OnBeforeClosePage before FPDF_ClosePage.
	/// </summary>
	[DllImport(Dll)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
	[DllImport(Dll)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
	/// <summary>
	/// FPDF_FFLDraw is called after FPDF_RenderPageBitmap with the same rectangle and rotation, so
	/// that form fields are painted over the page.
	/// </summary>
	[DllImport(Dll)] public static extern void FPDF_FFLDraw(nint form, nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);
	[DllImport(Dll)] public static extern void FPDF_SetFormFieldHighlightColor(nint form, int type, uint color);
	[DllImport(Dll)] public static extern void FPDF_SetFormFieldHighlightAlpha(nint form, byte alpha);
	[DllImport(Dll)] public static extern int FPDF_GetFormType(nint doc);
	/// <summary>
	/// The form mouse calls take page coordinates, so device points go through FPDF_DeviceToPage
	/// first.
	/// </summary>
	[DllImport(Dll)] public static extern int FORM_OnMouseMove(nint form, nint page, int mod, double x, double y);
	[DllImport(Dll)] public static extern int FORM_OnLButtonDown(nint form, nint page, int mod, double x, double y);
	[DllImport(Dll)] public static extern int FORM_OnLButtonUp(nint form, nint page, int mod, double x, double y);
	/// <summary>
	/// The key is a Windows virtual-key code, and mod holds the modifier-key flags.
	/// </summary>
	[DllImport(Dll)] public static extern int FORM_OnKeyDown(nint form, nint page, int key, int mod);
	[DllImport(Dll)] public static extern int FORM_OnKeyUp(nint form, nint page, int key, int mod);
	[DllImport(Dll)] public static extern int FORM_OnChar(nint form, nint page, int ch, int mod);
	[DllImport(Dll)] public static extern int FORM_ForceToKillFocus(nint form);
	/// <summary>
	/// The call returns the type of the field under the point, or -1 when there is none.
	/// </summary>
	[DllImport(Dll)] public static extern int FPDFPage_HasFormFieldAtPoint(nint form, nint page, double x, double y);

	[DllImport(Dll)] public static extern int FPDFPage_GetAnnotCount(nint page);
	[DllImport(Dll)] public static extern nint FPDFPage_GetAnnot(nint page, int index);
	/// <summary>
	/// Every handle returned by FPDFPage_GetAnnot has to be closed here.
	/// </summary>
	[DllImport(Dll)] public static extern void FPDFPage_CloseAnnot(nint annot);
	[DllImport(Dll)] public static extern int FPDFAnnot_GetSubtype(nint annot);
	[DllImport(Dll)] public static extern int FPDFAnnot_GetFormFieldType(nint form, nint annot);
	/// <summary>
	/// Both the length and the result count bytes of UTF-16 including the terminator, so a first
	/// call with a zero length returns the size to allocate.
	/// </summary>
	[DllImport(Dll)] public static extern unsafe nuint FPDFAnnot_GetFormFieldValue(nint form, nint annot, char* buffer, nuint length);
	[DllImport(Dll)] public static extern unsafe nuint FPDFAnnot_GetFormFieldName(nint form, nint annot, char* buffer, nuint length);
	[DllImport(Dll)] public static extern int FPDFAnnot_IsChecked(nint form, nint annot);
	[DllImport(Dll)] public static extern int FPDFAnnot_GetRect(nint annot, out RectF rect);

	public const int FPDFBitmap_BGRA = 4, FPDF_FONT_TRUETYPE = 2, RENDER_INVISIBLE = 3, LINECAP_ROUND = 1, LINEJOIN_ROUND = 1;
	public const int FORMTYPE_NONE = 0, FPDF_ANNOT_WIDGET = 20;

	// PDFium is single-threaded; all calls must be serialised.
	public static readonly object Slot = new();
}
