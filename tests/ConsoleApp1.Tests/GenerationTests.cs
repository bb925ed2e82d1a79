/*
 * Runs the built console program against a fresh working folder, once per shop, and checks the
 * files it writes and uploads. The Generation fixture builds each folder from three structure
 * workbooks plus a product export and a TRAM workbook written with EPPlus. It starts
 * ConsoleApp1.dll through dotnet with piped answers and environment settings, and requires exit
 * code 0. The tests then read the second run's OUT folder row by row, and compare its files byte
 * for byte with the copies found under /home/flux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Xunit;

namespace ConsoleApp1.Tests
{
    // Lance le programme construit, une fois par boutique, sur un dossier de travail neuf.
    public class Generation : IDisposable
    {
        /// <summary>
        /// 75 characters ("CEINTURE-" plus 66 nines). The main and Facebook feeds keep it whole,
        /// while the Google feed expects it cut to 69 characters (60 nines). It is public so the
        /// tests can build their expected rows.
        /// </summary>
        public static string _sku_long = "CEINTURE-" + new string('9', 66);
        /// <summary>
        /// 705 characters. Every feed expects it cut to its first 600 characters followed by "...".
        /// </summary>
        static string _description_longue = "Robe " + new string('a', 700);

        // Export : A..R, dont une ligne sans prix actuel (laissée de côté) et des cellules vides
        static string[][] _produits = {
            new[] { "P1", "Sac CUIR", "<p>Beau sac&gt; en ✅cuir➔</p>", "/p/sac", "/i/sac.jpg", "3", "59,90", "49,90", "Talnevex", "SAC#1.a:b;c/d~e f", "111", null, "Couleur", "Noir", "Sexe", "Femme", null, null },
            new[] { "P1", "Sac CUIR", "<p>Beau sac</p>", "/p/sac", null, "0", "59,90", "49,90", "Talnevex", "SAC-2", "112", null, null, null, null, null, "Color", "Rouge" },
            new[] { "P5", "Pull", "<p>Pull en laine</p>", "/p/pull", "/i/pull.jpg", "1", "30", null, "Talnevex", "PULL-1" },
            new[] { "P2", "CEINTURE large", "><b>ok</b><", "/p/ceinture", "/i/ceinture.jpg", "2", "30", "25", null, _sku_long },
            new[] { "P3", "Robe", "<p>" + _description_longue + "</p>", "/p/robe", "/i/robe.jpg", "1", "10", "8", "Talnevex", null, null, null, "Sexe", "Femme", "Couleur", "Bleu" },
            new[] { "P4", "Jupe", "<p>Jupe plissée</p>", "/p/jupe", null, "4", "20", "15", "Talnevex", "JUPE-1" },
        };

        /// <summary>
        /// Columns are SKU, description and EAN. The expected rows show JUPE-1 taking both the TRAM
        /// description and the EAN, while the SAC-2 row keeps its source description.
        /// </summary>
        static string[][] _tram = {
            new[] { "SAC-2", "Autre description", null },
            new[] { "JUPE-1", "Description TRAM de la jupe", "3760000000017" },
        };

        public string _dossier_talnevex;
        public string _dossier_brabevik;
        public string _sortie_talnevex;

        /// <summary>
        /// Choix_boutique expects the prompt three times in the second run's output, so the program
        /// must ask again after the empty answer and after "3". Each run deletes the earlier
        /// uploads, so only the second run's files remain in /home/flux.
        /// </summary>
        public Generation()
        {
            (_dossier_brabevik, _) = Lancer("2\n");
            (_dossier_talnevex, _sortie_talnevex) = Lancer("\n3\n1\n");
        }

        /// <summary>
        /// Only the temporary working folders are removed; the uploaded copies in /home/flux stay.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_dossier_talnevex, true);
            Directory.Delete(_dossier_brabevik, true);
        }

        /// <summary>
        /// Returns the working folder, with a trailing "/", together with everything the program
        /// printed.
        /// </summary>
        static (string, string) Lancer(string reponses)
        {
            // The trailing "/" is needed because every later path is built by plain concatenation.
            string _dossier = Directory.CreateTempSubdirectory("flux-").FullName + "/";
            foreach (string _structure in new[] { "structure.xlsx", "structure-fb.xlsx", "structure-google.xlsx" })
            {
                // The three structure workbooks must be present in the test output directory.
                File.Copy(Path.Combine(AppContext.BaseDirectory, _structure), _dossier + _structure);
            }
            foreach (string _sous_dossier in new[] { "OUT", "IN", "TRAM" })
            {
                Directory.CreateDirectory(_dossier + _sous_dossier);
            }
            Ecrire(_dossier + "IN/source.xlsx", "Products", _produits);
            Ecrire(_dossier + "TRAM/flux-tram.xlsx", "flux", _tram);

            // Clears previous uploads so Envoi_sftp only sees files sent by this run.
            foreach (string _copie in Directory.GetFiles("/home/flux", "flux-*"))
            {
                File.Delete(_copie);
            }

            var _info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConsoleApp1.dll"));
            _info.RedirectStandardInput = true;
            _info.RedirectStandardOutput = true;
            // CHEMIN points the program at the working folder. The SFTP settings target the local
            // machine, whose /home/flux folder Envoi_sftp reads back.
            _info.Environment["CHEMIN"] = _dossier;
            _info.Environment["SFTP_SERVEUR"] = "127.0.0.1";
            _info.Environment["SFTP_UTILISATEUR"] = "flux";
            _info.Environment["SFTP_MOT_DE_PASSE"] = "flux";

            using (var _programme = Process.Start(_info))
            {
                // Stdout is read asynchronously before any input is written, so a full output pipe
                // cannot block the child while the test waits.
                var _sortie = _programme.StandardOutput.ReadToEndAsync();
                _programme.StandardInput.Write(reponses);
                // Closing stdin gives the program end of input if it asks more questions than the
                // answers provide.
                _programme.StandardInput.Close();
                if (!_programme.WaitForExit(60000))
                {
                    _programme.Kill();
                }
                // The program's output becomes the failure message, so a crash shows what it
                // printed.
                Assert.True(_programme.ExitCode == 0, _sortie.Result);
                return (_dossier, _sortie.Result);
            }
        }

        /// <summary>
        /// Cell (i, j) goes to row i + 2 and column j + 1, which leaves row 1 as an empty header.
        /// Null entries and short rows leave cells empty.
        /// </summary>
        static void Ecrire(string fichier, string feuille, string[][] lignes)
        {
            using (var _package = new ExcelPackage(new FileInfo(fichier)))
            {
                ExcelWorksheet _feuille = _package.Workbook.Worksheets.Add(feuille);
                for (int i = 0; i < lignes.Length; i++)
                {
                    for (int j = 0; j < lignes[i].Length; j++)
                    {
                        _feuille.Cells[i + 2, j + 1].Value = lignes[i][j];
                    }
                }
                _package.Save();
            }
        }
    }

    /// <summary>
    /// The class fixture runs both program launches once for all tests here and disposes of them
    /// afterwards.
    /// </summary>
    public class GenerationTests : IClassFixture<Generation>
    {
        Generation _generation;

        public GenerationTests(Generation generation)
        {
            _generation = generation;
        }

        // Les lignes 2 à 6 d'une feuille du dossier OUT, colonnes A à R séparées par ";"
        string[] Lignes(string fichier, string feuille)
        {
            using (var _package = new ExcelPackage(new FileInfo(_generation._dossier_talnevex + "OUT/" + fichier)))
            {
                ExcelWorksheet _feuille = _package.Workbook.Worksheets[feuille];
                // An empty row 7 proves there are exactly five data rows: the six source rows
                // minus P5, which has no current price.
                Assert.Null(_feuille.Cells["A7"].Value);
                // Reads rows 2 to 6 and columns A to R using the cells' displayed Text, so empty
                // cells become "".
                return Enumerable.Range(2, 5).Select(l => string.Join(";", Enumerable.Range(1, 18).Select(c => _feuille.Cells[l, c].Text))).ToArray();
            }
        }

        static string _description_coupee = "Robe " + new string('a', 595) + "...";

        [Fact]
        public void Choix_boutique()
        {
            // Splitting on the prompt gives one more piece than the number of times it occurs.
            Assert.Equal(3, _generation._sortie_talnevex.Split("Pour quel boutique générer le flux ?").Length - 1);
            // Ordinal sorting makes the check independent of the order GetFiles returns.
            Assert.Equal(new[] { "flux-facebook-talnevex-fr.xlsx", "flux-google-talnevex-fr.xlsx", "flux-talnevex-fr.csv", "flux-talnevex-fr.xlsx" },
                Directory.GetFiles(_generation._dossier_talnevex + "OUT").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(new[] { "flux-brabevik-boutique-com.csv", "flux-brabevik-boutique-com.xlsx", "flux-facebook-brabevik-boutique-com.xlsx", "flux-google-brabevik-boutique-com.xlsx" },
                Directory.GetFiles(_generation._dossier_brabevik + "OUT").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void Flux_principal()
        {
            // Tags, the entity, the emoji and the arrow are dropped from descriptions.
            // "SAC#1.a:b;c/d~e f" becomes "SAC-1-a-b-c-d-e-f", and "59,90" becomes "59.90". Stock
            // "0" reads as out of stock. The second P1 row reuses the first row's image. P2's
            // tag-only description is replaced by its name.
            string[] _attendu = {
                "P1;Sac CUIR;Beau sac en cuir;/p/sac?variant=111;/i/sac.jpg;in stock;59.90;49.90;Talnevex;;SAC-1-a-b-c-d-e-f;;new;Noir;Femme",
                "P1;Sac CUIR;Beau sac en cuir;/p/sac?variant=112;/i/sac.jpg;out of stock;59.90;49.90;Talnevex;;SAC-2;;new;Rouge;",
                "P2;CEINTURE large;CEINTURE large;/p/ceinture;/i/ceinture.jpg;in stock;30;25;;;" + Generation._sku_long + ";;new;;",
                "P3;Robe;" + _description_coupee + ";/p/robe;/i/robe.jpg;in stock;10;8;Talnevex;;;;new;Bleu;Femme",
                "P4;Jupe;Description TRAM de la jupe;/p/jupe;;in stock;20;15;Talnevex;3760000000017;JUPE-1;;new;;",
            };
            string[] _csv = File.ReadAllLines(_generation._dossier_talnevex + "OUT/flux-talnevex-fr.csv");
            // Fifteen columns, so "reference fabriquant" and "categorie du produit" are only in
            // the CSV header.
            Assert.Equal("ID;nom usuel du produit;descriptif;URL page produit;URL image produit;stock;prix barré TTC du produit;prix actuel TTC du produit;marque;EAN;reference interne;reference fabriquant;indicateur de nouveaute;Couleur;categorie du produit", _csv[0]);
            Assert.Equal(_attendu, _csv.Skip(1));

            // le xlsx : les mêmes colonnes, sans « reference fabriquant »
            Assert.Equal(_attendu.Select(l => l.Replace(";;new;", ";new;") + ";;;;"), Lignes("flux-talnevex-fr.xlsx", "Feuil1"));
        }

        [Fact]
        public void Flux_facebook()
        {
            // The SKU also fills the first column, so the Robe row without a SKU gets an empty ID.
            // Name and description keep their first letter and lowercase the rest ("CEINTURE
            // large" becomes "Ceinture large"), and the EAN sits in column 12.
            Assert.Equal(new[] {
                "SAC-1-a-b-c-d-e-f;Sac CUIR;Beau sac en cuir;;;/p/sac?variant=111;/i/sac.jpg;new;in stock;59.90;49.90;;Talnevex;SAC-1-a-b-c-d-e-f;;Femme;Noir;",
                "SAC-2;Sac CUIR;Beau sac en cuir;;;/p/sac?variant=112;/i/sac.jpg;new;out of stock;59.90;49.90;;Talnevex;SAC-2;;;Rouge;",
                Generation._sku_long + ";CEINTURE large;Ceinture large;;;/p/ceinture;/i/ceinture.jpg;new;in stock;30;25;;;" + Generation._sku_long + ";;;;",
                ";Robe;" + _description_coupee + ";;;/p/robe;/i/robe.jpg;new;in stock;10;8;;Talnevex;;;Femme;Bleu;",
                "JUPE-1;Jupe;Description tram de la jupe;;;/p/jupe;;new;in stock;20;15;3760000000017;Talnevex;JUPE-1;;;;",
            }, Lignes("flux-facebook-talnevex-fr.xlsx", "dpa_product_catalog_sample_feed"));
        }

        [Fact]
        public void Flux_google()
        {
            // Here the name is lowercased too ("Sac CUIR" becomes "Sac cuir"), and the long SKU is
            // cut to 69 characters.
            Assert.Equal(new[] {
                "P1;Sac cuir;Beau sac en cuir;/p/sac?variant=111;/i/sac.jpg;in stock;59.90;49.90;Talnevex;;SAC-1-a-b-c-d-e-f;new;Noir;Femme;;;;",
                "P1;Sac cuir;Beau sac en cuir;/p/sac?variant=112;/i/sac.jpg;out of stock;59.90;49.90;Talnevex;;SAC-2;new;Rouge;;;;;",
                "P2;Ceinture large;Ceinture large;/p/ceinture;/i/ceinture.jpg;in stock;30;25;;;CEINTURE-" + new string('9', 60) + ";new;;;;;;",
                "P3;Robe;" + _description_coupee + ";/p/robe;/i/robe.jpg;in stock;10;8;Talnevex;;;new;Bleu;Femme;;;;",
                "P4;Jupe;Description tram de la jupe;/p/jupe;;in stock;20;15;Talnevex;3760000000017;JUPE-1;new;;;;;;",
            }, Lignes("flux-google-talnevex-fr.xlsx", "Feuil1"));
        }

        [Fact]
        public void Envoi_sftp()
        {
            foreach (string _fichier in Directory.GetFiles(_generation._dossier_talnevex + "OUT"))
            {
                // Every file of the second run's OUT folder must have a byte-identical copy of the
                // same name in /home/flux.
                Assert.Equal(File.ReadAllBytes(_fichier), File.ReadAllBytes("/home/flux/" + Path.GetFileName(_fichier)));
            }
        }
    }
}
