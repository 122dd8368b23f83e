using System;
using System.IO;
using System.Linq;
using autocaddocprops;
using Xunit;

// Runs the plug-in in the AutoCAD host stand-in, as a user starts it, and reads what it prints.
public class LoadFolioFieldsTests
{
    private const string Datasource = @"<folio xmlns='http://schemas.evnerix.com/acad'>
  <availableblocks><block>TITLE</block><block>NOTE</block></availableblocks>
  <globalfields><f name='Project'>Bridge</f><f name='PROJECT'>Tunnel</f></globalfields>
  <multiplefields><sheet><f name='Part'>Deck</f></sheet><sheet/><sheet><f name='Part'>Pylon</f></sheet></multiplefields>
</folio>";

    private static string Drawing(string datasource, string lines)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        if (datasource != null)
        {
            File.WriteAllText(Path.Combine(folder, "Datasource_1.xml"), datasource);
        }
        File.WriteAllText(Path.Combine(folder, "drawing.txt"), lines);
        return Path.Combine(folder, "drawing.txt");
    }

    /// <summary>
    /// Console.Out is swapped for the whole action and restored in finally, so a throwing Main
    /// still leaves later tests writing to the real console.
    /// </summary>
    private static string CaptureConsole(Action action)
    {
        TextWriter stdout = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(stdout);
        }
        return output.ToString();
    }

    private static string Run(params string[] drawings)
    {
        return CaptureConsole(() => AutoCADStub.Program.Main(new[] { typeof(MIRINIAAutoCADPlugin).Assembly.Location }.Concat(drawings).ToArray()));
    }

    private static int Commands(string output)
    {
        // Counts only lines that are exactly the host's announcement for this command, so
        // attribute lines that happen to contain the name don't count.
        return output.Split('\n').Count(l => l.Trim() == "Command: LoadFolioFields");
    }

    [Fact]
    public void OnLoadFillsTheListedBlocksOfTheActiveDrawing()
    {
        // Expects tags to match field names ignoring case and PART_n to take Part from the n-th
        // sheet (sheet 1 is empty, so x stays). Of the two fields differing only in case, the
        // first wins. Block names match case-sensitively, so note stays empty, and OTHER, which is
        // not listed, stays empty too.
        string output = Run(Drawing(Datasource, "TITLE|project=|PART_0=|Part_1=x|part_2=\nTITLE|PROJECT=\nOTHER|PROJECT=\nnote|PROJECT="));

        Assert.Equal(1, Commands(output));
        Assert.Contains("TITLE|project=Bridge|PART_0=Deck|Part_1=x|part_2=Pylon\nTITLE|PROJECT=Bridge\nOTHER|PROJECT=\nnote|PROJECT=\n", output.Replace("\r", ""));
    }

    [Fact]
    public void ActivationQueuesTheCommandOnlyForDrawingsNotYetFilled()
    {
        string first = Drawing(Datasource, "TITLE|PROJECT=");
        string second = Drawing(Datasource, "NOTE|PROJECT=");

        // Activating a drawing that was already filled queues nothing, so four activations give
        // two commands.
        string output = Run(first, second, first, second);

        Assert.Equal(2, Commands(output));
        Assert.Contains("NOTE|PROJECT=Bridge", output);
    }

    [Fact]
    public void NoDatasourceOrOneNotWellFormedLeavesTheDrawingUnchanged()
    {
        // The command still runs once per drawing, but a missing file and truncated XML both leave
        // the old value.
        string output = Run(Drawing(null, "TITLE|PROJECT=old"), Drawing("<folio><availableblocks>", "TITLE|PROJECT=old"));

        Assert.Equal(2, Commands(output));
        Assert.Equal(2, output.Split('\n').Count(l => l.Trim() == "TITLE|PROJECT=old"));
    }

    [Fact]
    public void TraceWritesToTheActiveDocumentsCommandLine()
    {
        // Run leaves this drawing active, so Trace finds an editor; the expected text starts with
        // a newline.
        Run(Drawing(null, ""));

        Assert.Equal("\ntraced", CaptureConsole(() => MIRINIAAutoCADPlugin.Trace("traced")));
    }
}
