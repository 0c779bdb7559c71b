/*
 * These are xUnit tests for the proof verifier. Each test takes a sample dossier from the build
 * output, or a copy of preuve.json rewritten through JsonNode into a temporary file. Most tests
 * call Verifier.Read and Verifier.Run directly and pick out one result line by its exact label.
 * The RunProgram tests instead invoke the assembly entry point with the console captured, to check
 * exit codes and report text. xUnit creates a new instance for each test and disposes it
 * afterwards, so each test's temporary files are deleted when that test ends.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

// Main écrit sur la console, qui est partagée : les tests ne tournent pas en parallèle.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeTor.ProofVerifier.Tests;

/// <summary>
/// Un test court par tâche du vérificateur, sur les exemples de make-inputs.py, puis les règles
/// et les branches d'erreur sur lesquelles chaque tâche repose.
/// </summary>
public sealed class VerifierTests : IDisposable
{
    /// <summary>
    /// These labels must match the verifier's output exactly, because Line fails when a label
    /// appears zero times or more than once.
    /// </summary>
    private const string Token = "Jeton de l'ancrage 10–14";
    private const string Content = "Empreinte du contenu";
    private const string Deposit = "Rapprochement du document déposé";

    /// <summary>
    /// This holds the paths created by Path.GetTempFileName in Variant and in the archive test, so
    /// that Dispose can delete them.
    /// </summary>
    private readonly List<string> _temporary = [];

    public void Dispose() => _temporary.ForEach(File.Delete);

    /// <summary>
    /// Samples are resolved against the binaries' folder, not the working directory, so the
    /// exemples folder must be copied to the build output.
    /// </summary>
    private static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "exemples", name);

    /// <summary>Une copie de preuve.json modifiée par <paramref name="change"/>, dans un fichier temporaire.</summary>
    private string Variant(Action<JsonNode> change)
    {
        // The change callback mutates this tree in place before it is serialised back to disk.
        var dossier = JsonNode.Parse(File.ReadAllText(Sample("preuve.json")))!;
        change(dossier);
        var path = Path.GetTempFileName();
        // The path is registered before the write, so a failing write still leaves nothing behind.
        _temporary.Add(path);
        File.WriteAllText(path, dossier.ToJsonString());
        return path;
    }

    /// <summary>
    /// The error message from Read is discarded, and the null-forgiving operator only silences the
    /// compiler, so callers of Check assume the dossier reads successfully.
    /// </summary>
    private static List<CheckResult> Check(
        string proof, string? document = null, string? archive = null, string? paraphrase = null) =>
        Verifier.Run(Verifier.Read(proof, out _)!, document, archive, paraphrase);

    private static CheckResult Line(List<CheckResult> results, string label) =>
        Assert.Single(results, r => r.Label == label);

    private static Verdict VerdictOf(List<CheckResult> results, string label) => Line(results, label).Verdict;

    /// <summary>Lance le programme par son point d'entrée, la console redirigée.</summary>
    private static (int Code, string Out, string Error) RunProgram(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Main takes one string array, so args is wrapped in an object array for Invoke. The
            // int cast relies on Main returning an exit code.
            var code = (int)typeof(Verifier).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            // Restoring the console in finally keeps later tests and the runner's own output from
            // going into these writers even if Main throws.
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }
    }

    [Fact]
    public void Usage_IsPrintedWithExitZero()
    {
        // No arguments at all behaves the same as either help flag.
        foreach (var args in new[] { Array.Empty<string>(), ["-h"], ["--help"] })
        {
            var (code, output, _) = RunProgram(args);
            Assert.Equal(0, code);
            Assert.Contains("Codes de sortie", output);
        }
    }

    [Fact]
    public void UnreadableDossier_IsReportedOnErrorStreamWithExitTwo()
    {
        // A missing file and an existing file that is not JSON both count as an unreadable
        // dossier.
        foreach (var path in new[] { Sample("absent.json"), Sample("document.txt") })
        {
            var (code, _, error) = RunProgram(path);
            Assert.Equal(2, code);
            Assert.Contains("Dossier illisible", error);
        }
    }

    [Fact]
    public void UnknownFormat_GivesOneUndecidedLineAndNoCheck()
    {
        // Only the format field changes, yet Check yields a single line, so no other check runs,
        // and the program exits with 2.
        var proof = Variant(d => d["format"] = "privovio-proof/v2");
        var only = Assert.Single(Check(proof, Sample("document.txt")));
        Assert.Equal(("Format du dossier", Verdict.Inconclusive), (only.Label, only.Verdict));
        Assert.Equal(2, RunProgram(proof).Code);
    }

    [Fact]
    public void AnchorToken_IsConfirmedOnlyForTheFingerprintItSeals()
    {
        Assert.Equal(Verdict.Confirmed, VerdictOf(Check(Sample("preuve.json")), Token));
        // Sixty-four 'a' characters have the shape of a fingerprint but differ from the sealed
        // one, which gives a refutation rather than an undecided line.
        Assert.Equal(Verdict.Refuted, VerdictOf(
            Check(Variant(d => d["anchors"]![0]!["attestedFingerprint"] = new string('a', 64))), Token));
        Assert.Equal(Verdict.Inconclusive, VerdictOf(Check(Variant(d => d["anchors"]![0]!["token"] = null)), Token));

        // La date affichée est celle que le jeton scelle, non celle que le dossier annonce.
        var dated = Line(Check(Variant(d => d["anchors"]![0]!["tsaTimestamp"] = "2001-01-01T00:00:00+00:00")), Token);
        Assert.Equal(Verdict.Confirmed, dated.Verdict);
        Assert.DoesNotContain("2001-01-01", dated.Detail);
    }

    [Fact]
    public void UndecodableToken_IsRefutedOnlyFromAQualifiedThirdParty()
    {
        foreach (var qualified in new[] { false, true })
        {
            var proof = Variant(d =>
            {
                // These bytes are valid Base64 but not a timestamp token. Only when the anchor is
                // marked as a qualified third party does this become a refutation.
                d["anchors"]![0]!["token"] = Convert.ToBase64String("pas un jeton RFC 3161"u8);
                d["anchors"]![0]!["isQualifiedThirdParty"] = qualified;
            });
            Assert.Equal(qualified ? Verdict.Refuted : Verdict.Inconclusive, VerdictOf(Check(proof), Token));
        }
    }

    [Fact]
    public void Inclusion_SampleRecordsReachTheAnchoredRoot()
    {
        var results = Check(Sample("preuve.json"));
        // The sample's anchor covers records 10 to 14, and these three records carry inclusion
        // proofs.
        foreach (var sequence in new[] { 10, 13, 14 })
            Assert.Equal(Verdict.Confirmed, VerdictOf(results, $"Rattachement de l'enregistrement #{sequence}"));
    }

    [Fact]
    public void Inclusion_ChangedSiblingIsRefutedAndUnusablePathUndecided()
    {
        const string label = "Rattachement de l'enregistrement #14";
        // records[2] is the record labelled #14 in the sample dossier.
        string Changed(Action<JsonNode> change) => Variant(d => change(d["records"]![2]!["inclusion"]!));

        // A sibling hash of the right length but the wrong value leads to another root, so the
        // result is refuted.
        Assert.Equal(Verdict.Refuted, VerdictOf(Check(Changed(i => i["path"]![0] = new string('0', 64))), label));
        // A wrong leaf index or an extra path element makes the path unusable, which is undecided
        // rather than false.
        foreach (var change in new Action<JsonNode>[]
                 {
                     i => i["leafIndex"] = 5,
                     i => i["path"]!.AsArray().Add(new string('0', 64))
                 })
        {
            var line = Line(Check(Changed(change)), label);
            Assert.Equal(Verdict.Inconclusive, line.Verdict);
            Assert.Contains("pas exploitable", line.Detail);
        }
    }

    [Fact]
    public void Document_MatchesOnlyTheDesignatedFile()
    {
        var proof = Sample("preuve.json");
        Assert.Equal(Verdict.Confirmed, VerdictOf(Check(proof, Sample("document.txt")), Content));
        // An existing but different file is refuted, while a missing file stays undecided.
        Assert.Equal(Verdict.Refuted, VerdictOf(Check(proof, Sample("preuve-depot.json")), Content));
        Assert.Equal(Verdict.Inconclusive, VerdictOf(Check(proof, Sample("absent.txt")), Content));
    }

    [Fact]
    public void Archive_ReencryptionGivesTheAttestedFingerprint()
    {
        // page2.bin précède page1.bin dans le zip : c'est l'ordre des noms qui désigne page1.bin.
        var results = Check(Sample("preuve-depot.json"), archive: Sample("depot.zip"));
        Assert.Equal(Verdict.Confirmed, VerdictOf(results, "Concordance du certificat de dépôt"));
        Assert.Equal(Verdict.Confirmed, VerdictOf(results, Deposit));

        // Une entrée de dossier n'est pas une unité du dépôt.
        var withFolder = Path.GetTempFileName();
        _temporary.Add(withFolder);
        File.Copy(Sample("depot.zip"), withFolder, overwrite: true);
        // A name ending in a slash is a folder entry in the zip format. The deposit must still
        // match after one is added.
        using (var zip = ZipFile.Open(withFolder, ZipArchiveMode.Update))
            zip.CreateEntry("annexes/");
        Assert.Equal(Verdict.Confirmed, VerdictOf(Check(Sample("preuve-depot.json"), archive: withFolder), Deposit));
    }

    [Fact]
    public void Archive_WithPassphrase_IsDecidedByThePhraseGiven()
    {
        var (proof, archive) = (Sample("preuve-depot-phrase.json"), Sample("depot-phrase.zip"));
        // With no phrase the result stays undecided. The right phrase confirms, and a near miss is
        // refuted.
        Assert.Equal(Verdict.Inconclusive, VerdictOf(Check(proof, archive: archive), Deposit));
        Assert.Equal(Verdict.Confirmed, VerdictOf(Check(proof, archive: archive, paraphrase: "tournesol"), Deposit));
        Assert.Equal(Verdict.Refuted, VerdictOf(Check(proof, archive: archive, paraphrase: "tournesols"), Deposit));
    }

    [Fact]
    public void Archive_OfAnotherDepositIsRefutedAndNonZipUndecided()
    {
        var proof = Sample("preuve-depot.json");
        Assert.Equal(Verdict.Refuted, VerdictOf(Check(proof, archive: Sample("depot-autre.zip")), Deposit));
        // A file that is not a zip cannot be reopened as an archive, so it gives no conclusion.
        Assert.Equal(Verdict.Inconclusive, VerdictOf(Check(proof, archive: Sample("document.txt")), Deposit));
    }

    [Fact]
    public void Report_FullSampleIsConfirmedAndScopeLinesCountInNoTotal()
    {
        // The five confirmed checks are the anchor token, the three inclusions of records 10, 13
        // and 14, and the document content.
        const string totals = "5 confirmé(s), 0 en échec, 0 sans conclusion.";
        var (code, output, _) = RunProgram(Sample("preuve.json"), "--document", Sample("document.txt"));
        Assert.Equal(0, code);
        Assert.Contains(totals, output);
        Assert.Contains("Recalcul des empreintes de ligne", output);
        Assert.DoesNotContain("Indépendance de l'horodatage", output);
        Assert.EndsWith("VERDICT : tous les contrôles sont confirmés." + Environment.NewLine, output);

        // Marking the anchor as not qualified adds the independence scope line, but the totals and
        // the exit code 0 stay unchanged.
        var ownAnchor = Variant(d => d["anchors"]![0]!["isQualifiedThirdParty"] = false);
        (code, output, _) = RunProgram(ownAnchor, "--document", Sample("document.txt"));
        Assert.Equal(0, code);
        Assert.Contains(totals, output);
        Assert.Contains("Indépendance de l'horodatage", output);
    }

    [Fact]
    public void Report_ExitCodeFollowsTheWorstVerdict()
    {
        // Une réfutation parmi des confirmations ; une confirmation et un point sans conclusion ;
        // aucun contrôle mené.
        Assert.Equal(1, RunProgram(Sample("preuve.json"), "--document", Sample("preuve-depot.json")).Code);
        Assert.Equal(2, RunProgram(Sample("preuve-depot-phrase.json"), "--archive", Sample("depot-phrase.zip")).Code);
        Assert.Equal(2, RunProgram(Sample("preuve-depot.json")).Code);
    }
}
