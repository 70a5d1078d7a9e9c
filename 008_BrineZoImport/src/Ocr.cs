namespace BrineZo.Import;

/// <summary>
/// OCR for images (a phone photo or a pasted screenshot). Uses Tesseract with
/// tessdata that ships with the app - no network.
/// </summary>
public static class Ocr
{
    private static string TessdataPath =>
        Path.Combine(AppContext.BaseDirectory, "tessdata");

    /// <summary>True if the bundled English model is present.</summary>
    public static bool IsAvailable =>
        File.Exists(Path.Combine(TessdataPath, "eng.traineddata"));

    /// <summary>Read an image file (phone photo of an invoice) with Tesseract.</summary>
    public static string ReadImageFile(string path)
    {
        // Without the bundled model the result is an empty string, the same as a page with no
        // text, so callers cannot tell the two apart.
        if (!IsAvailable) return "";
        // A new engine is built and disposed on every call, so each image pays the model load cost
        // again.
        using var engine = new Tesseract.TesseractEngine(TessdataPath, "eng", Tesseract.EngineMode.Default);
        using var pix = Tesseract.Pix.LoadFromFile(path);
        using Tesseract.Page page = engine.Process(pix);
        return page.GetText() ?? "";
    }

    /// <summary>Read an image already in memory - a pasted clipboard screenshot
    /// or a dropped image file - with Tesseract. Same engine as ReadImageFile,
    /// sourced from bytes instead of disk.</summary>
    public static string ReadImageBytes(byte[] bytes)
    {
        if (!IsAvailable) return "";
        using var engine = new Tesseract.TesseractEngine(TessdataPath, "eng", Tesseract.EngineMode.Default);
        using var pix = Tesseract.Pix.LoadFromMemory(bytes);
        using Tesseract.Page page = engine.Process(pix);
        return page.GetText() ?? "";
    }
}
