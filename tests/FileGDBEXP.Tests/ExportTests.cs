/*
 * Two tests run the exporter over the bundled sample layers. The first checks the exit code, the
 * first line of console output, that a file already in the target folder is removed, and the layer
 * order, field types, values and vertices that ogrinfo reports. The second checks that with a
 * single argument the program still exits with 0 and creates nothing. Each test works in its own
 * new temporary folder, which is deleted only if every assertion before it passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The program ends in Environment.Exit, so it runs as its own process, and what it wrote is read
// back with GDAL's ogrinfo.
public class ExportTests
{
    static readonly string Bin = AppContext.BaseDirectory;
    static readonly string Sample = Path.Combine(Bin, "sample", "layers");

    static (int Code, string Output) Run(string dir, string file, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo(file) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        // Standard error is appended after standard output, so assertions on the start of Output
        // see the program's standard output first.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static string NewFolder() { return Directory.CreateTempSubdirectory("filegdbexp").FullName; }

    [Fact]
    public void ExportsEachLayerWithItsFieldsAndVertices()
    {
        string dir = NewFolder();
        string gdb = Path.Combine(dir, "out.gdb");
        Directory.CreateDirectory(gdb);
        // A leftover file, used by the assertion below to show that the export clears the folder
        // before writing.
        File.WriteAllText(Path.Combine(gdb, "stray.txt"), "old");

        var run = Run(dir, "dotnet", Path.Combine(Bin, "FileGDBEXP.dll"), Sample, gdb);
        Assert.Equal(0, run.Code);
        Assert.StartsWith("DS> Writing Content ... ", run.Output);
        Assert.False(File.Exists(Path.Combine(gdb, "stray.txt")));

        // Carriage returns are dropped so the comparison holds with either line ending.
        Assert.Equal("Layer: Wells (Point)\nLayer: Roads (Multi Line String)\nLayer: Parcels (Multi Polygon)\n",
            Run(dir, "ogrinfo", "-q", gdb).Output.Replace("\r", ""));

        string all = Run(dir, "ogrinfo", "-al", "-q", gdb).Output;
        Assert.Contains("  Name (String) = North Well\n  Depth (Real) = 12.5\n  Pumps (Integer(Int16)) = 2\n  Permit (Integer) = 1001\n  Yield (Real(Float32)) = 3.5\n  POINT (2 3)", all);
        // The sample row with empty values reads back as an empty string and zeros, not as nulls.
        Assert.Contains("  Name (String) = \n  Depth (Real) = 0\n  Pumps (Integer(Int16)) = 0\n  Permit (Integer) = 0\n  Yield (Real(Float32)) = 0.0\n  POINT (7 1)", all);
        Assert.Contains("  Name (String) = Main Street\n  MULTILINESTRING ((0 0,5 5,10 0))", all);
        Assert.Contains("  Owner (String) = Smith\n  Area (Real) = 8\n  MULTIPOLYGON (((0 0,0 4,4 4,0 0)))", all);
        Assert.DoesNotContain("_CRD", all);
        Assert.DoesNotContain("Warning", all);

        // The summary shows the field width, so this checks that a field's Length reaches the
        // file.
        Assert.Contains("Name: String (10.0)", Run(dir, "ogrinfo", "-so", gdb, "Wells").Output);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void WithFewerThanTwoArgumentsWritesNothing()
    {
        string dir = NewFolder();
        var run = Run(dir, "dotnet", Path.Combine(Bin, "FileGDBEXP.dll"), Sample);
        Assert.Equal(0, run.Code);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        Directory.Delete(dir);
    }
}
