using System.IO;
using System.Text.Json;

namespace BrineZo.Help;

/// <summary>
/// Reads <c>Help\book.json</c> and every chapter it names.
///
/// Nothing here throws at the caller. A book.json that does not parse, a chapter
/// that is missing or fails to parse — each becomes a <see cref="Problem"/>, and
/// the rest still loads.
/// </summary>
public static class BookLoader
{
    public const string BookFile = "book.json";

    public static Manual Load(string helpDir)
    {
        string bookPath = Path.Combine(helpDir, BookFile);
        // A missing book is reported the same way as a broken one, as an empty manual with one
        // problem, not an exception.
        if (!File.Exists(bookPath))
            return Manual.Empty("book.json not found in " + helpDir);

        Book book;
        try
        {
            // Case-insensitive, so a hand edit with different case still opens.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON null literal deserializes to null; throwing here sends it to the same
            // empty-manual message as a parse failure.
            book = JsonSerializer.Deserialize<Book>(File.ReadAllText(bookPath), options)
                   ?? throw new InvalidOperationException("book.json is empty");
        }
        catch (Exception e)
        {
            return Manual.Empty("book.json could not be read: " + e.Message);
        }

        // Resolved once here and handed to every chapter, so all pictures share the folder
        // book.json names.
        string screensDir = Path.Combine(helpDir, book.Screens);
        var problems = new List<Problem>();
        var chapters = new List<Chapter>();

        int number = 0;
        foreach (string name in book.Chapters)
        {
            // Numbered before the existence check, so a missing chapter still uses up its number
            // and later chapters keep their place in book order.
            number++;
            string path = Path.Combine(helpDir, name);
            if (!File.Exists(path))
            {
                // Line 0 marks a problem that belongs to the whole file rather than to a line in
                // it.
                problems.Add(new Problem(name, 0, $"chapter file not found"));
                continue;
            }
            try
            {
                // The parser may add its own line-level problems to the shared list and still
                // return a chapter.
                chapters.Add(Parser.Parse(path, number, screensDir, problems));
            }
            catch (Exception e)
            {
                // Whatever the parser throws becomes a problem for this chapter.
                problems.Add(new Problem(name, 0, e.Message));
            }
        }

        return new Manual(book, chapters, screensDir, problems);
    }
}
