/*
 * Tests BookLoader on help folders built in temp directories. book.json lists chapter files in
 * order. A chapter uses "#" and "##" headings split as "English :: Hindi", "@p" paragraphs of an
 * English line followed by a Hindi line, and "@steps" numbered lists. Faults such as a missing
 * file or a missing Hindi line are collected in Problems rather than thrown.
 */
using BrineZo.Help;
using Xunit;

namespace BrineZo.Tests;

public class HelpTests
{
    [Fact]
    public void Load_reads_book_and_chapter_with_hindi_halves()
    {
        var dir = Directory.CreateTempSubdirectory("help").FullName;
        // "02-missing.txt" is listed but never written, so only one chapter loads.
        File.WriteAllText(Path.Combine(dir, "book.json"),
            """{ "title": "Manual", "chapters": [ "01-start.txt", "02-missing.txt" ] }""");
        File.WriteAllText(Path.Combine(dir, "01-start.txt"), """
            # Getting started :: शुरुआत

            @p
            Open a company.
            कंपनी खोलें।

            ## Keys :: कुंजियाँ

            @steps
            - Press F12 :: F12 दबाएँ
            - Save :: सहेजें
            """);

        var manual = BookLoader.Load(dir);

        var chapter = Assert.Single(manual.Chapters);
        Assert.Equal("Getting started", chapter.Title.En);
        Assert.Equal("शुरुआत", chapter.Title.Hi);
        // Both heading lines get ids of the form c<chapter>-s<n>, numbered in order.
        Assert.Equal(["c1-s1", "c1-s2"], chapter.Headings.Select(h => h.Id));
        var para = Assert.Single(chapter.Blocks.OfType<Para>());
        Assert.Equal("कंपनी खोलें।", para.Text.Hi);
        var steps = Assert.Single(chapter.Blocks.OfType<ListBlock>());
        Assert.True(steps.Numbered);
        Assert.Equal("F12 दबाएँ", steps.Items[0].Hi);
        // The missing second chapter is a problem, not an exception.
        Assert.Contains(manual.Problems, p => p.ToString().Contains("02-missing.txt"));
    }

    [Fact]
    public void Paragraph_without_hindi_line_is_a_problem()
    {
        var dir = Directory.CreateTempSubdirectory("help").FullName;
        File.WriteAllText(Path.Combine(dir, "book.json"), """{ "chapters": [ "a.txt" ] }""");
        // The paragraph has only its English line. The chapter still loads, and the gap is
        // reported.
        File.WriteAllText(Path.Combine(dir, "a.txt"), "# Title :: शीर्षक\n\n@p\nOnly English.\n");

        var manual = BookLoader.Load(dir);

        Assert.Single(manual.Chapters);
        Assert.Contains(manual.Problems, p => p.ToString().Contains("Hindi line is missing"));
    }

    [Fact]
    public void Missing_book_gives_an_empty_manual()
    {
        var manual = BookLoader.Load(Directory.CreateTempSubdirectory("help").FullName);
        Assert.True(manual.IsEmpty);
        // Without book.json the manual is empty, and exactly one problem records why.
        Assert.Single(manual.Problems);
    }

    [Fact]
    public void Shipped_manual_opens_without_problems()
    {
        // The help folder shipped next to the test binaries is loaded. Its first chapter must have
        // a "Keys" heading.
        var manual = BookLoader.Load(Path.Combine(AppContext.BaseDirectory, "help"));

        Assert.Empty(manual.Problems);
        Assert.NotEmpty(manual.Chapters);
        Assert.Contains(manual.Chapters[0].Headings, h => h.Text.En == "Keys");
    }
}
