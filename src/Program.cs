/*
 * Command-line entry point: takes the proof file path and options, reads the proof with
 * Verifier.Read, runs every check through Verifier.Run, prints each Check result with a verdict
 * tag, then a tally, then the Scope notes, and turns the tallies into exit code 0, 1 or 2. Only
 * results of kind Check count toward the exit code; Scope results are printed apart and never
 * change it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObbeTor.ProofVerifier;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The try keeps the program running with the default output encoding when setting UTF-8
        // throws IOException, instead of aborting before any check.
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (IOException)
        {
            // Pas de console attachée — cas d'une redirection vers un fichier.
        }

        // Help is matched only on the first argument, and running with no arguments also shows it
        // and exits with 0.
        if (args.Length == 0 || args[0] is "-h" or "--help")
        {
            Console.WriteLine("""
                Vérificateur indépendant du constat de preuve OnlyU.

                  obbetor-proof-verifier <preuve.json> [options]

                  <preuve.json>   Le dossier, tel qu'il accompagne le constat PDF.

                  --archive <zip> Votre archive de dépôt (onlyu-depot-*.zip), reçue au
                                  moment de l'envoi. C'est elle qui permet d'établir que
                                  le document que vous détenez est bien celui qui a été
                                  déposé — sur un envoi chiffré de bout en bout, c'est la
                                  seule façon de le faire : le service n'a jamais vu
                                  votre document.

                  --paraphrase <p> La phrase secrète, si l'envoi en portait une. Elle ne
                                  figure dans aucun fichier : elle n'a jamais quitté la
                                  mémoire de celui qui l'a choisie.

                  --document <f>  Un exemplaire du document, pour les envois anciens dont
                                  l'empreinte porte sur le contenu en clair.

                Codes de sortie :
                  0  Rien à redire : tous les contrôles menés sont confirmés.
                  1  Au moins un contrôle est en ÉCHEC.
                  2  Aucun échec, mais un contrôle au moins n'a pas pu être mené à terme.

                Seuls les contrôles réellement menés sont affichés. Ce que la méthode
                n'établit pas, quel que soit le dossier, figure à part en fin de sortie et
                n'entre dans aucun code de sortie.
                """);
            return 0;
        }

        // The first argument is always taken as the proof path; options are only looked for after
        // it.
        var proofPath = args[0];
        string? documentPath = null, archivePath = null, paraphrase = null;
        // The loop stops one short of the end so every option has a following value; a trailing
        // option with no value is ignored. For example, ["p.json", "-a", "d.zip"] runs once with i
        // = 1 and sets archivePath to "d.zip". Unknown tokens are skipped and a repeated option
        // keeps its last value. Because i moves by one, value tokens are matched as well, so a
        // value spelled like an option is also read as one.
        for (var i = 1; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "--document" or "-d": documentPath = args[i + 1]; break;
                case "--archive" or "-a": archivePath = args[i + 1]; break;
                case "--paraphrase" or "-p": paraphrase = args[i + 1]; break;
            }
        }

        var document = Verifier.Read(proofPath, out var readError);
        if (document is null)
        {
            Console.Error.WriteLine("Dossier illisible : " + readError);
            // An unreadable proof file exits with 2, not 1: nothing was found false, it just could
            // not be checked.
            return 2;
        }

        var all = Verifier.Run(document, documentPath, archivePath, paraphrase);

        Console.WriteLine();
        Console.WriteLine("Dossier      : " + (document.PublicId ?? "(sans identifiant)"));
        Console.WriteLine("Référence    : " + (document.ProofCaseId ?? "(absente)"));
        Console.WriteLine("Objet        : " + (document.SubjectType ?? "(non précisé)"));
        Console.WriteLine();

        // Deux natures de résultat, deux traitements. Un contrôle conduit donne un verdict,
        // et seuls les verdicts concluent au valide / invalide. Un point d'attention ne conclut
        // jamais, quelle que soit son issue.
        var checks = all.Where(r => r.Kind == CheckKind.Check).ToList();
        var scopes = all.Where(r => r.Kind == CheckKind.Scope).ToList();

        foreach (var result in checks)
        {
            // Any verdict other than Confirmed or Refuted, such as Inconclusive, gets the
            // question-mark tag.
            var tag = result.Verdict switch
            {
                Verdict.Confirmed => "[ OK ]",
                Verdict.Refuted => "[ECHEC]",
                _ => "[  ? ]"
            };
            Console.WriteLine($"{tag} {result.Label}");
            Console.WriteLine($"       {result.Detail}");
            Console.WriteLine();
        }

        // These three tallies drive the exit code below; Scope results are left out of them.
        var failed = checks.Count(r => r.Verdict == Verdict.Refuted);
        var undecided = checks.Count(r => r.Verdict == Verdict.Inconclusive);
        var passed = checks.Count(r => r.Verdict == Verdict.Confirmed);

        Console.WriteLine(new string('-', 72));
        Console.WriteLine($"{passed} confirmé(s), {failed} en échec, {undecided} sans conclusion.");
        Console.WriteLine();

        // The scope section is printed only when at least one Scope result exists.
        if (scopes.Count > 0)
        {
            Console.WriteLine("Ce que ce contrôle n'établit pas, quel que soit le dossier :");
            Console.WriteLine();
            foreach (var result in scopes)
            {
                Console.WriteLine("  - " + result.Label);
                Console.WriteLine("    " + result.Detail);
                Console.WriteLine();
            }
        }

        // Trois issues parmi lesquelles se prononcer, pas deux. Dire « tout est confirmé » quand
        // un contrôle n'a pas pu être mené, c'est affirmer plus qu'il n'a été vérifié — et
        // l'inverse, dire « ce dossier est invalide » pour un élément manquant, accuse à tort.
        if (failed > 0)
        {
            Console.WriteLine("VERDICT : au moins un contrôle est en ÉCHEC. Ce dossier ne peut pas être invoqué");
            Console.WriteLine("          en l'état sans expertise. Voyez le détail ci-dessus.");
            // A single Refuted check decides the outcome, whatever the other results are.
            return 1;
        }

        // Tested before the undecided count, so an empty list of checks, or checks that are all
        // inconclusive, exit with 2 and never 0. For example, 3 confirmed with 1 inconclusive also
        // exits with 2 through the next branch.
        if (passed == 0)
        {
            Console.WriteLine("VERDICT : rien n'a pu être contrôlé. Cela n'accuse pas ce dossier — il manque");
            Console.WriteLine("          simplement les éléments nécessaires. Voyez le détail ci-dessus.");
            return 2;
        }

        if (undecided > 0)
        {
            Console.WriteLine("VERDICT : tout ce qui pouvait être contrôlé l'a été, et tient. Certains points");
            Console.WriteLine("          n'ont pas pu être jugés — voyez lesquels ci-dessus.");
            return 2;
        }

        // Reached only when no check failed, at least one was confirmed and none stayed
        // inconclusive.
        Console.WriteLine("VERDICT : tous les contrôles sont confirmés.");
        return 0;
    }
}
