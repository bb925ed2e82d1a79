/*
 * Builds product feed files for one of two shops picked at the console, then uploads them over
 * SFTP. Main copies three template workbooks into the OUT folder and reads the Products sheet of
 * IN/source.xlsx row by row. Each kept row goes to four outputs: the main workbook, a semicolon
 * CSV, and the workbooks copied from structure-fb.xlsx and structure-google.xlsx, each with its
 * own column layout. For every row, recuperation_valeur_flux looks the reference up in
 * TRAM/flux-tram.xlsx and leaves a description and EAN in two static fields, which Main clears
 * before the call and reads after it. All four outputs are saved or closed before the uploads
 * start, with one SFTP session per file.
 */
using System;
using System.Text;
using OfficeOpenXml;
using System.Data;
using System.IO;
using System.Net.Mail;
using Renci.SshNet;

namespace ConsoleApp1
{
    class Program
    {

        /// <summary>
        /// Root folder for every path in the program. Paths are built by plain concatenation such
        /// as _chemin + "OUT/...", so the value must end with a directory separator. Set once at
        /// the start of Main and also read by recuperation_valeur_flux.
        /// </summary>
        static string _chemin = "";
        /// <summary>
        /// _description_tram and _gtin_tram carry results out of recuperation_valeur_flux. They
        /// stay as they were when the reference is not found or the matching cell is empty, which
        /// is why Main sets both to "" before each lookup so one row's values cannot carry over to
        /// the next.
        /// </summary>
        static string _description_tram = "";
        static string _gtin_tram = "";
        /// <summary>
        /// Empty until the menu loop stores one of the two accepted shop names. The later switches
        /// match these exact strings to choose every input and output file name.
        /// </summary>
        static string _boutique = "";
        /// <summary>
        /// Connection settings for the four uploads come from environment variables and fall back
        /// to built-in values when a variable is unset; every session uses port 22.
        /// </summary>
        static string _sftp_serveur = Environment.GetEnvironmentVariable("SFTP_SERVEUR") ?? "ftp.cluster020.hosting.ovh.net";
        static string _sftp_utilisateur = Environment.GetEnvironmentVariable("SFTP_UTILISATEUR") ?? "<SFTP_USER>";
        static string _sftp_mot_de_passe = Environment.GetEnvironmentVariable("SFTP_MOT_DE_PASSE") ?? "<SFTP_PASSWORD>";
        
		static void Main(string[] args)
        {
            // EPPlus will not open a package until a license context is set, so this must run
            // before any ExcelPackage below is created.
            OfficeOpenXml.ExcelPackage.LicenseContext = LicenseContext.Commercial;

            // The CHEMIN environment variable overrides the default root; like the default, it
            // needs a trailing separator.
            _chemin = Environment.GetEnvironmentVariable("CHEMIN") ?? @"C:\generateur-talnevex.fr\ConsoleApp1\";

            Console.WriteLine("Version 2020-09-15");
            Console.WriteLine("---");
            Console.WriteLine("");

            // Repeats the prompt until the input is exactly "1" or "2". Any other text, including
            // the right digit with spaces around it, falls to the default case, which resets the
            // choice to empty and asks again.
            while (_boutique == "")
            {
                Console.WriteLine("Pour quel boutique générer le flux ?");
                Console.WriteLine("Saisir 1 pour talnevex.fr");
                Console.WriteLine("Saisir 2 pour brabevik-boutique.com");
                
                string texte = Console.ReadLine();

                switch (texte){
                    case "1":
                        _boutique = "talnevex.fr";
                        break;
                    case "2":
                        _boutique = "brabevik-boutique.com";
                        break;
                    default :
                        _boutique = "";
                        break;
                }
            }        

            Console.WriteLine("=> Archivage Flux");
            
            // Resets the OUT folder for the chosen shop. Old outputs are deleted first because
            // File.Copy throws when the destination already exists. Each template is then copied,
            // so the run writes into fresh workbooks that already hold the header row and the
            // sheet names looked up later. The OUT folder itself must already exist, or the copy
            // fails.
            switch (_boutique){
                case "talnevex.fr" :
                    if (System.IO.File.Exists(_chemin + @"OUT/flux-talnevex-fr.xlsx")){ System.IO.File.Delete(_chemin + @"OUT/flux-talnevex-fr.xlsx");}
                    if (System.IO.File.Exists(_chemin + @"OUT/flux-talnevex-fr.csv")){ System.IO.File.Delete(_chemin + @"OUT/flux-talnevex-fr.csv");}
                    System.IO.File.Copy(_chemin + @"structure.xlsx",_chemin + @"OUT/flux-talnevex-fr.xlsx");

                    if (System.IO.File.Exists(_chemin + @"OUT/flux-facebook-talnevex-fr.xlsx")){ System.IO.File.Delete(_chemin + @"OUT/flux-facebook-talnevex-fr.xlsx");}
                    System.IO.File.Copy(_chemin + @"structure-fb.xlsx",_chemin + @"OUT/flux-facebook-talnevex-fr.xlsx");

                    if (System.IO.File.Exists(_chemin + @"OUT/flux-google-talnevex-fr.xlsx")){ System.IO.File.Delete(_chemin + @"OUT/flux-google-talnevex-fr.xlsx");}
                    System.IO.File.Copy(_chemin + @"structure-google.xlsx",_chemin + @"OUT/flux-google-talnevex-fr.xlsx");

                    break;
                case "brabevik-boutique.com":
                    if (System.IO.File.Exists(_chemin + @"OUT/flux-brabevik-boutique-com.xlsx")){ System.IO.File.Delete(_chemin + @"OUT/flux-brabevik-boutique-com.xlsx");}
                    if (System.IO.File.Exists(_chemin + @"OUT/flux-brabevik-boutique-com.csv")){ System.IO.File.Delete(_chemin + @"OUT/flux-brabevik-boutique-com.csv");}
                    System.IO.File.Copy(_chemin + @"structure.xlsx",_chemin + @"OUT/flux-brabevik-boutique-com.xlsx");

                    if (System.IO.File.Exists(_chemin + @"OUT/flux-facebook-brabevik-boutique-com.xlsx")){ System.IO.File.Delete(_chemin + @"OUT/flux-facebook-brabevik-boutique-com.xlsx");}
                    System.IO.File.Copy(_chemin + @"structure-fb.xlsx",_chemin + @"OUT/flux-facebook-brabevik-boutique-com.xlsx");

                    if (System.IO.File.Exists(_chemin + @"OUT/flux-google-brabevik-boutique-com.xlsx")){ System.IO.File.Delete(_chemin + @"OUT/flux-google-brabevik-boutique-com.xlsx");}
                    System.IO.File.Copy(_chemin + @"structure-google.xlsx",_chemin + @"OUT/flux-google-brabevik-boutique-com.xlsx");

                    break;
            }
                        
            Console.WriteLine("");
            Console.WriteLine("=> Ouverture fichier écriture");
            // Handles for the four outputs. Only the CSV writer is opened inside the switch; the
            // three FileInfo objects are opened as Excel packages further down.
            System.IO.FileInfo _flux_xlsx_final = null;
            System.IO.StreamWriter _flux_csv_final = null;
            System.IO.FileInfo _flux_facebook = null;
            System.IO.FileInfo _flux_google = null;
            Encoding _encodage = Encoding.UTF8;

            switch (_boutique){
                case "talnevex.fr" :
                    _flux_xlsx_final = new System.IO.FileInfo(_chemin + @"OUT/flux-talnevex-fr.xlsx");
                    // StreamWriter creates or overwrites the CSV in UTF-8. It stays open through
                    // the whole row loop and is closed only just before the uploads.
                    _flux_csv_final = new System.IO.StreamWriter(_chemin + @"OUT/flux-talnevex-fr.csv");

                    _flux_facebook = new System.IO.FileInfo(_chemin + @"OUT/flux-facebook-talnevex-fr.xlsx");
                    _flux_google = new System.IO.FileInfo(_chemin + @"OUT/flux-google-talnevex-fr.xlsx");
                    break;
                case "brabevik-boutique.com":
                    _flux_xlsx_final = new System.IO.FileInfo(_chemin + @"OUT/flux-brabevik-boutique-com.xlsx");
                    _flux_csv_final = new System.IO.StreamWriter(_chemin + @"OUT/flux-brabevik-boutique-com.csv");

                    _flux_facebook = new System.IO.FileInfo(_chemin + @"OUT/flux-facebook-brabevik-boutique-com.xlsx");
                    _flux_google = new System.IO.FileInfo(_chemin + @"OUT/flux-google-brabevik-boutique-com.xlsx");
                    break;
            }

            string content;

            // CSV header with fifteen semicolon-separated names. Every data line below must append
            // exactly fifteen fields in this order to stay aligned under it.
            content  = "ID";
            content += ";nom usuel du produit";
            content += ";descriptif";
            content += ";URL page produit";
            content += ";URL image produit";
            content += ";stock";
            content += ";prix barré TTC du produit";
            content += ";prix actuel TTC du produit";
            content += ";marque";
            content += ";EAN";
            content += ";reference interne";
            content += ";reference fabriquant";
            content += ";indicateur de nouveaute";
            content += ";Couleur";
            content += ";categorie du produit";

            // The header is written before any data, so it is always the first line of the CSV.
            _flux_csv_final.WriteLine(content);


            
            // The two secondary workbooks are opened from the copied templates and stay open
            // across the whole loop. The sheet names must match the templates: if a sheet is
            // missing, the lookup gives no worksheet and the first cell write fails.
            var _flux_xlsx_facebook = new ExcelPackage(_flux_facebook);
            var _flux_xlsx_google = new ExcelPackage(_flux_google);

            ExcelWorksheet _flux_xlsx_facebook_wb = _flux_xlsx_facebook.Workbook.Worksheets["dpa_product_catalog_sample_feed"];
            ExcelWorksheet _flux_xlsx_google_wb = _flux_xlsx_google.Workbook.Worksheets["Feuil1"];

            using (ExcelPackage _package = new ExcelPackage(_flux_xlsx_final))
            {
                // Output row counter. It starts at 2, under the template header, and advances only
                // when a row is written, so skipped source rows leave no gaps in the outputs.
                int i_line_dest = 2;

                ExcelWorksheet _flux = _package.Workbook.Worksheets["Feuil1"];
                
                Console.WriteLine("");
                Console.WriteLine("=> Ouverture fichier export");
                System.IO.FileInfo _source = new System.IO.FileInfo(_chemin + @"IN/source.xlsx");

                using (ExcelPackage _package_source = new ExcelPackage(_source))
                {
                    // Source rows are read from the Products sheet, starting under its header at
                    // row 2.
                    ExcelWorksheet _source_wb = _package_source.Workbook.Worksheets["Products"];

                    int i_line = 2;
                    
                    // _image, _description and _sku_parent keep their values across iterations and
                    // hold data from the first row of the current column-A group. The other
                    // variables are overwritten for every row that is written.
                    string _image = "";
                    string _couleur = "";
                    string _description = "";
                    string _gender = "";
                    string _sku = "";
                    string _sku_parent = "";
                    string _content_csv = "";

                    //parcours ligne
                    while (_source_wb.Cells["A" + i_line].Value != null)
					{

                        // The enclosing loop ends at the first row whose column A is empty. A
                        // blank ID in the middle of the sheet therefore cuts off every row after
                        // it.
                        _content_csv = "";
                        
                        // Only rows with both price columns, G and H, filled are exported. The
                        // null test has to come before the blank test because ToString on a null
                        // Value would throw. Skipped rows still advance i_line at the end of the
                        // loop.
                        if (_source_wb.Cells["G" + i_line].Value != null && _source_wb.Cells["H" + i_line].Value != null)
                        {
                            if (_source_wb.Cells["G" + i_line].Value.ToString().Trim() != "" && _source_wb.Cells["H" + i_line].Value.ToString().Trim() != "")
                            {
                                // _sku is the column J reference after netoyer_reference. It feeds
                                // the sku columns and the fb id; for example "AB 12/3" becomes
                                // "AB-12-3".
                                _sku = netoyer_reference(Convert.ToString(_source_wb.Cells["J" + i_line].Value).Trim());                                   

                                _description_tram = "";
                                _gtin_tram = "";

                                // The lookup receives the raw trimmed J value, not the cleaned
                                // _sku, so the TRAM sheet must list references in their original
                                // form.
                                recuperation_valeur_flux(Convert.ToString(_source_wb.Cells["J" + i_line].Value).Trim());
                                // Progress trace showing the source row number and the current
                                // price from column H.
                                Console.WriteLine(i_line + " -- ###" + _source_wb.Cells["H" + i_line].Value.ToString().Trim() + "###");
                                                        
                                // Consecutive rows that share the same column A value form one
                                // group. The description and the fallback image come from the
                                // group's first row only. With A values 100, 100, 101, the second
                                // row reuses the first row's description even if its own TRAM
                                // lookup found another one.
                                if (_sku_parent != _source_wb.Cells["A" + i_line].Value.ToString().Trim())
                                { 
                                    _sku_parent = _source_wb.Cells["A" + i_line].Value.ToString().Trim();                                
                                    _image = Convert.ToString(_source_wb.Cells["E" + i_line].Value).Trim();

                                    // récupération description
                                    if (_description_tram == "") {
                                        // With no TRAM description, the HTML in column C is
                                        // stripped. Column B, the name, replaces it when too
                                        // little text remains. Both cells must be non-null at this
                                        // point.
                                        _description = traitement_description(_source_wb.Cells["C" + i_line].Value.ToString().Trim(),_source_wb.Cells["B" + i_line].Value.ToString().Trim());
                                    }
                                    else {
                                        _description = _description_tram;
                                    }                                
                                }

                                // Colour and gender are cleared for every row, then filled from up
                                // to three name/value attribute pairs: M/N, O/P and Q/R. "Color"
                                // or "Couleur" sets the colour and "Sexe" sets the gender; other
                                // names are ignored. A later pair overrides an earlier one, so
                                // "Couleur" in M and "Color" in Q leaves the value from R.
                                _couleur = "";
                                _gender = "";

                                if (_source_wb.Cells["M" + i_line].Value != null)
                                {
                                    switch (_source_wb.Cells["M" + i_line].Value.ToString().Trim())
                                    {
                                        case "Color" :
                                        case "Couleur" :    
                                            _couleur =  _source_wb.Cells["N" + i_line].Value.ToString().Trim();
                                            break;
                                        case "Sexe" :
                                            _gender =  _source_wb.Cells["N" + i_line].Value.ToString().Trim();
                                            break;
                                    }
                                }

                                if (_source_wb.Cells["O" + i_line].Value != null)
                                {
                                    switch (_source_wb.Cells["O" + i_line].Value.ToString().Trim())
                                    {
                                        case "Color" :
                                        case "Couleur" : 
                                            _couleur = _source_wb.Cells["P" + i_line].Value.ToString().Trim();
                                            break;
                                        case "Sexe" :
                                            _gender = _source_wb.Cells["P" + i_line].Value.ToString().Trim();
                                            break;
                                    }
                                }

                                if (_source_wb.Cells["Q" + i_line].Value != null)
                                {
                                    switch (_source_wb.Cells["Q" + i_line].Value.ToString().Trim())
                                    {
                                        case "Color" :
                                        case "Couleur" : 
                                            _couleur = _source_wb.Cells["R" + i_line].Value.ToString().Trim();
                                            break;
                                        case "Sexe" :
                                            _gender = _source_wb.Cells["R" + i_line].Value.ToString().Trim();
                                            break;
                                    }
                                }
                            
                                // ID
                                _flux.Cells["A" + i_line_dest].Value = _source_wb.Cells["A" + i_line].Value.ToString().Trim();
                                // Every CSV field is cleaned the same way: semicolons become
                                // commas and line breaks become spaces, so a value cannot add a
                                // column or a line. For example, "Rouge; vif" is written as
                                // "Rouge, vif". The workbooks receive the value without this
                                // cleaning.
                                _content_csv = _source_wb.Cells["A" + i_line].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                
                                // The fb id uses the cleaned column J reference, while the main
                                // and google ids use column A.
                                _flux_xlsx_facebook_wb.Cells["A" + i_line_dest].Value = _sku.Trim(); // id 

                                _flux_xlsx_google_wb.Cells["A" + i_line_dest].Value  = _source_wb.Cells["A" + i_line].Value.ToString().Trim(); // id Google



                                // nom
                                string _nom = "";

                                // The main workbook and the CSV keep the name exactly as in the
                                // source; only the google title below is recased.
                                _flux.Cells["B" + i_line_dest].Value = _source_wb.Cells["B" + i_line].Value.ToString().Trim();

                                _content_csv = _content_csv + ";" + _source_wb.Cells["B" + i_line].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                
                                _flux_xlsx_facebook_wb.Cells["B" + i_line_dest].Value = (_source_wb.Cells["B" + i_line].Value.ToString().Trim()); // title

                                _nom = _source_wb.Cells["B" + i_line].Value.ToString().Trim();

                                // The google title is recased so that the first character is upper
                                // case and the rest lower case, using the current culture. For
                                // example, "CHAISE Bois" becomes "Chaise bois".
                                _flux_xlsx_google_wb.Cells["B" + i_line_dest].Value = _nom[0].ToString().ToUpper()+_nom.Substring(1).ToLower();


                                // Description
                                _flux.Cells["C" + i_line_dest].Value = _description;

                                // For the CSV, the \r\n and \n\r pairs are replaced before the
                                // single characters, so a Windows line break turns into one space
                                // rather than two.
                                _content_csv = _content_csv+ ";" + _description.Replace(";", ",").Replace("\r\n", " ").Replace("\n\r", " ").Replace("\n", " ").Replace("\r", " ");

                                string _description2="";

                                // _description2 is the same cleaned text. It is reused for the
                                // google and fb descriptions, which get the same first-letter
                                // capitalisation as the google title.
                                _description2 = _description.Replace(";", ",").Replace("\r\n", " ").Replace("\n\r", " ").Replace("\n", " ").Replace("\r", " ");


                                // When the raw description is 4999 characters or longer, the
                                // google and fb text is cut to the first character plus the next
                                // 4998, which is 4999 characters in all. Shorter text is kept
                                // whole.
                                if (_description.Length < 4999)
                                {
                                    _flux_xlsx_google_wb.Cells["C" + i_line_dest].Value = _description2[0].ToString().ToUpper() + _description2.Substring(1).ToLower();
                                    _flux_xlsx_facebook_wb.Cells["C" + i_line_dest].Value = _description2[0].ToString().ToUpper() + _description2.Substring(1).ToLower();
                                }
                                else
                                {
                                    _flux_xlsx_google_wb.Cells["C" + i_line_dest].Value = _description2[0].ToString().ToUpper() + _description2.Substring(1, 4998).ToLower();
                                    _flux_xlsx_facebook_wb.Cells["C" + i_line_dest].Value = _description2[0].ToString().ToUpper() + _description2.Substring(1, 4998).ToLower();
                                }

                                // url
                                if (_source_wb.Cells["K" + i_line].Value != null)
                                {
                                    // When column K holds a variant id, "?variant=" and that id
                                    // are appended to the product URL. For example, D
                                    // ".../produit" and K "42" give ".../produit?variant=42". The
                                    // same URL goes to main D, google D and fb F.
                                    _flux.Cells["D" + i_line_dest].Value = _source_wb.Cells["D" + i_line].Value.ToString().Trim()+"?variant="+ _source_wb.Cells["K" + i_line].Value.ToString().Trim();
                                    _content_csv = _content_csv + ";" + _source_wb.Cells["D" + i_line].Value.ToString().Trim()+"?variant="+ _source_wb.Cells["K" + i_line].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    
                                    _flux_xlsx_google_wb.Cells["D" + i_line_dest].Value = _source_wb.Cells["D" + i_line].Value.ToString().Trim()+"?variant="+ _source_wb.Cells["K" + i_line].Value.ToString().Trim();
                                    
                                    _flux_xlsx_facebook_wb.Cells["F" + i_line_dest].Value = _source_wb.Cells["D" + i_line].Value.ToString().Trim()+"?variant="+ _source_wb.Cells["K" + i_line].Value.ToString().Trim();
                                }
                                else
                                {
                                    // With no variant id, the plain column D URL is written to the
                                    // same three places.
                                    _flux.Cells["D" + i_line_dest].Value = _source_wb.Cells["D" + i_line].Value.ToString().Trim();
                                    
                                    _content_csv = _content_csv + ";" + _source_wb.Cells["D" + i_line].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");

                                    _flux_xlsx_google_wb.Cells["D" + i_line_dest].Value = _source_wb.Cells["D" + i_line].Value.ToString().Trim();
                                    _flux_xlsx_facebook_wb.Cells["F" + i_line_dest].Value = _source_wb.Cells["D" + i_line].Value.ToString().Trim();
                                }
                            
                                // image
                                if (_source_wb.Cells["E" + i_line].Value != null)
                                {
                                    // The row's own image from column E is used when present, and
                                    // it goes to main E, google E and fb G.
                                    _flux.Cells["E" + i_line_dest].Value = _source_wb.Cells["E" + i_line].Value.ToString().Trim();
                                    
                                    _content_csv = _content_csv+ ";" + _source_wb.Cells["E" + i_line].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    
                                    _flux_xlsx_google_wb.Cells["E" + i_line_dest].Value = _source_wb.Cells["E" + i_line].Value.ToString().Trim();
                                    _flux_xlsx_facebook_wb.Cells["G" + i_line_dest].Value = _source_wb.Cells["E" + i_line].Value.ToString().Trim();
                                    
                                }
                                else
                                {
                                    // _image comes from the group's first row, so a variant row
                                    // without its own image inherits it. It can still be empty if
                                    // that first row had no image either.
                                    _flux.Cells["E" + i_line_dest].Value = _image;
                                    
                                    _content_csv = _content_csv + ";" + _image.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    
                                    _flux_xlsx_google_wb.Cells["E" + i_line_dest].Value = _image;
                                    _flux_xlsx_facebook_wb.Cells["G" + i_line_dest].Value = _image;
                                }

                                // Stock
                                if (_source_wb.Cells["F" + i_line].Value != null)
                                {
                                    // Column F is parsed as an integer. A value of 3 gives "in
                                    // stock", while 0 or a negative value gives "out of stock"; an
                                    // empty cell also gives "out of stock". Text that is not an
                                    // integer, such as "2.5", makes int.Parse throw and stops the
                                    // run.
                                    if (int.Parse(_source_wb.Cells["F" + i_line].Value.ToString().Trim()) > 0)
                                    {
                                        _flux.Cells["F" + i_line_dest].Value = "in stock";
                                        
                                        _content_csv = _content_csv + ";in stock";
                                        
                                        _flux_xlsx_google_wb.Cells["F" + i_line_dest].Value = "in stock";
                                        _flux_xlsx_facebook_wb.Cells["I" + i_line_dest].Value = "in stock";
                                    }
                                    else
                                    {
                                        _flux.Cells["F" + i_line_dest].Value = "out of stock";
                                        
                                        _content_csv = _content_csv + ";out of stock";

                                        _flux_xlsx_google_wb.Cells["F" + i_line_dest].Value = "out of stock";
                                        _flux_xlsx_facebook_wb.Cells["I" + i_line_dest].Value = "out of stock";
                                    }
                                }
                                else
                                {
                                    _flux.Cells["F" + i_line_dest].Value = "out of stock";
                                    
                                    _content_csv = _content_csv + ";out of stock";

                                    _flux_xlsx_google_wb.Cells["F" + i_line_dest].Value = "out of stock";
                                    _flux_xlsx_facebook_wb.Cells["I" + i_line_dest].Value = "out of stock";
                                }

                                // Prix
                                if (_source_wb.Cells["G" + i_line].Value != null)
                                {
                                    // Prices are passed as text with the decimal comma changed to
                                    // a point, so "12,50" is written as "12.50". Column G goes to
                                    // the struck-through price field and H to the current price,
                                    // matching the header order.
                                    _flux.Cells["G" + i_line_dest].Value = _source_wb.Cells["G" + i_line].Value.ToString().Trim().Replace(",",".");
                                    _content_csv = _content_csv + ";" + _source_wb.Cells["G" + i_line].Value.ToString().Trim().Replace(",",".").Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    
                                    _flux_xlsx_google_wb.Cells["G" + i_line_dest].Value = _source_wb.Cells["G" + i_line].Value.ToString().Trim().Replace(",",".");
                                    _flux_xlsx_facebook_wb.Cells["J" + i_line_dest].Value = _source_wb.Cells["G" + i_line].Value.ToString().Trim().Replace(",",".");
                                }
                                else
                                {
                                    _content_csv = _content_csv + ";" + "0";
                                    
                                    _flux_xlsx_google_wb.Cells["G" + i_line_dest].Value = "0";
                                    _flux_xlsx_facebook_wb.Cells["J" + i_line_dest].Value = "0";
                                }

                                if (_source_wb.Cells["H" + i_line].Value != null)
                                {
                                    _flux.Cells["H" + i_line_dest].Value = _source_wb.Cells["H" + i_line].Value.ToString().Trim().Replace(",",".");
                                    _content_csv = _content_csv+ ";" + _source_wb.Cells["H" + i_line].Value.ToString().Trim().Replace(",",".").Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    _flux_xlsx_google_wb.Cells["H" + i_line_dest].Value = _source_wb.Cells["H" + i_line].Value.ToString().Trim().Replace(",",".");
                                    _flux_xlsx_facebook_wb.Cells["K" + i_line_dest].Value = _source_wb.Cells["H" + i_line].Value.ToString().Trim().Replace(",",".");
                                
                                }
                                else
                                {
                                    _content_csv = _content_csv + ";" + "0";
                                    
                                    _flux_xlsx_google_wb.Cells["H" + i_line_dest].Value = "0";
                                    _flux_xlsx_facebook_wb.Cells["K" + i_line_dest].Value = "0";
                                }

                                // marque
                                if (_source_wb.Cells["I" + i_line].Value != null)
                                {
                                    _flux.Cells["I" + i_line_dest].Value = _source_wb.Cells["I" + i_line].Value.ToString().Trim();
                                    
                                    _content_csv = _content_csv + ";" + _source_wb.Cells["I" + i_line].Value.ToString().Trim().Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    
                                    _flux_xlsx_google_wb.Cells["I" + i_line_dest].Value = _source_wb.Cells["I" + i_line].Value.ToString().Trim();
                                    _flux_xlsx_facebook_wb.Cells["M" + i_line_dest].Value = _source_wb.Cells["I" + i_line].Value.ToString().Trim();
                                }
                                else
                                {
                                    // With no brand, the CSV still gets an empty field to keep the
                                    // columns aligned; the workbooks keep whatever the template
                                    // had in that cell.
                                    _content_csv = _content_csv + ";" + "";
                                }

                                // gtin
                                if (_gtin_tram != "")
                                {
                                    // The EAN comes only from the TRAM lookup, not from the source
                                    // sheet.
                                    string _ean2 = _gtin_tram.Trim();

                                    _flux.Cells["J" + i_line_dest].Value = _ean2;

                                    _content_csv = _content_csv + ";" + _ean2.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    _flux_xlsx_google_wb.Cells["J" + i_line_dest].Value = _ean2;
                                    _flux_xlsx_facebook_wb.Cells["L" + i_line_dest].Value = _ean2;
                                }
                                else
                                {
                                    // With no EAN, the CSV gets an empty field, and the google and
                                    // fb cells are written as empty strings.
                                    _content_csv = _content_csv + ";" + "";

                                    _flux_xlsx_google_wb.Cells["J" + i_line_dest].Value = "";
                                    _flux_xlsx_facebook_wb.Cells["L" + i_line_dest].Value = "";
                                }

                                // sku
                                if (_source_wb.Cells["J" + i_line].Value != null)
                                {
                                    // The main and fb sku columns receive the full cleaned
                                    // reference.
                                    _flux.Cells["K" + i_line_dest].Value = _sku;
                                    
                                    _content_csv = _content_csv + ";" + _sku.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                    
                                    
                                    // The google sku column keeps at most 69 characters, so a
                                    // 75-character reference keeps only its first 69.
                                    if (_sku.Length > 69){                                        
                                        _flux_xlsx_google_wb.Cells["k" + i_line_dest].Value = _sku.Substring(0,69);
                                    }else{
                                        _flux_xlsx_google_wb.Cells["k" + i_line_dest].Value = _sku;
                                    }
                                        
                                    _flux_xlsx_facebook_wb.Cells["N" + i_line_dest].Value = _sku;
                                }
                                else
                                {
                                    // With no column J value, the sku fields are still written
                                    // empty so later columns keep their positions.
                                    _content_csv = _content_csv + ";" + "";
                                    
                                    _flux_xlsx_google_wb.Cells["k" + i_line_dest].Value = "";
                                    _flux_xlsx_facebook_wb.Cells["N" + i_line_dest].Value = "";
                                }

                                // new
                                _content_csv = _content_csv + ";";
                                // The semicolon appended just before this line leaves an empty
                                // twelfth field, under the manufacturer-reference header, so "new"
                                // lands in the thirteenth, novelty field. Every written row is
                                // marked "new" in all four outputs.
                                _flux.Cells["L" + i_line_dest].Value = "new";
                                _content_csv = _content_csv + ";" + "new";
                                _flux_xlsx_google_wb.Cells["L" + i_line_dest].Value = "new";
                                _flux_xlsx_facebook_wb.Cells["H" + i_line_dest].Value = "new";

                                // Couleur
                                _flux.Cells["M" + i_line_dest].Value = _couleur;
                                
                                // The colour fills the fourteenth CSV field and goes to main M,
                                // google M and fb Q.
                                _content_csv = _content_csv + ";" + _couleur.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                _flux_xlsx_google_wb.Cells["M" + i_line_dest].Value = _couleur;
                                _flux_xlsx_facebook_wb.Cells["Q" + i_line_dest].Value = _couleur;
                                
                                // Gender
                                _flux.Cells["N" + i_line_dest].Value = _gender;
                                
                                // The gender fills the fifteenth and last CSV field and goes to
                                // main N, google N and fb P.
                                _content_csv = _content_csv + ";" + _gender.Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
                                _flux_xlsx_google_wb.Cells["N" + i_line_dest].Value = _gender;
                                _flux_xlsx_facebook_wb.Cells["P" + i_line_dest].Value =  _gender;


                                // fb columns R and O are written empty for every exported row.
                                _flux_xlsx_facebook_wb.Cells["R" + i_line_dest].Value = "";
                                _flux_xlsx_facebook_wb.Cells["O" + i_line_dest].Value = "";
                                
                                // The output row advances only here, after all four outputs have
                                // received this row.
                                i_line_dest++;    

                                // The line is encoded to UTF-8 bytes and decoded back with the
                                // same encoding, which gives the same text; the writer then
                                // encodes it again as it writes.
                                byte[] _byte_utf8 = Encoding.UTF8.GetBytes(_content_csv);
                                _flux_csv_final.WriteLine(_encodage.GetString(_byte_utf8));
                            }
                        }

                        // i_line advances for every source row, whether it was written or skipped.
                        i_line++;  
                    }

                    Console.WriteLine("");
                    Console.WriteLine("=> Fermeture fichier export");
                    Console.WriteLine("");
                    Console.WriteLine("=> Sauvegarde fichier écriture");
                    // The main workbook is saved while its using block is still open, because the
                    // package is disposed as soon as the block ends.
                    _package.Save();
                }
            }

            // The two secondary packages are saved only after every row is written. If an
            // exception stops the loop, their files remain the bare templates copied at the start.
            _flux_xlsx_facebook.Save();
            _flux_xlsx_google.Save();

            Console.WriteLine("");
            Console.WriteLine("=> Fermeture fichier écriture");
            // Closing the CSV flushes its buffered lines and releases the file, which must happen
            // before the CSV upload below opens it with FileStream.
            _flux_csv_final.Close();


            Console.WriteLine("");
            Console.WriteLine("=> Envois flux FTP");

            // Each of the four uploads uses its own session: connect, stream one local file to the
            // remote working directory under its bare file name, then disconnect. The switch picks
            // the local path for the chosen shop, and the file must exist because FileMode.Open
            // does not create it.
            using (var client = new SftpClient(_sftp_serveur, 22, _sftp_utilisateur, _sftp_mot_de_passe))
            {

                string _fr_xlsx_source = "";

                switch (_boutique){
                    case "talnevex.fr" :
                        _fr_xlsx_source = _chemin + @"OUT/flux-talnevex-fr.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-talnevex-fr.xlsx");
                        break;
                    case "brabevik-boutique.com":
                        _fr_xlsx_source = _chemin + @"OUT/flux-brabevik-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-brabevik-boutique-com.xlsx");
                        break;
                }
                
                client.Connect();
                using (var fileStream = new FileStream(_fr_xlsx_source, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024; // bypass Payload error large files
                    client.UploadFile(fileStream, Path.GetFileName(_fr_xlsx_source));
                }

                client.Disconnect();
            }

            // Second session: uploads the CSV, which is complete only because the writer was
            // closed above.
            using (var client = new SftpClient(_sftp_serveur, 22, _sftp_utilisateur, _sftp_mot_de_passe))
            {
                string _fr_csv_source = "";

                switch (_boutique){
                    case "talnevex.fr" :
                        _fr_csv_source = _chemin + @"OUT/flux-talnevex-fr.csv";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-talnevex-fr.csv");
                        break;
                    case "brabevik-boutique.com":
                        _fr_csv_source = _chemin + @"OUT/flux-brabevik-boutique-com.csv";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-brabevik-boutique-com.csv");
                        break;
                }
                
                client.Connect();
                using (var fileStream = new FileStream(_fr_csv_source, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024; // bypass Payload error large files
                    client.UploadFile(fileStream, Path.GetFileName(_fr_csv_source));
                }

                client.Disconnect();
            }

            // Third session: uploads the fb workbook saved after the row loop.
            using (var client = new SftpClient(_sftp_serveur, 22, _sftp_utilisateur, _sftp_mot_de_passe))
            {
                string _facebook_fr_xlsx_source = "";

                switch (_boutique){
                    case "talnevex.fr" :
                        _facebook_fr_xlsx_source = _chemin + @"OUT/flux-facebook-talnevex-fr.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-facebook-talnevex-fr.xlsx");
                        break;
                    case "brabevik-boutique.com":
                        _facebook_fr_xlsx_source = _chemin + @"OUT/flux-facebook-brabevik-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-facebook-brabevik-boutique-com.xlsx");
                        break;
                }
                
                client.Connect();
                using (var fileStream = new FileStream(_facebook_fr_xlsx_source, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024; // bypass Payload error large files
                    client.UploadFile(fileStream, Path.GetFileName(_facebook_fr_xlsx_source));
                }

                client.Disconnect();
            }

            // Fourth session: uploads the google workbook in the same way.
            using (var client = new SftpClient(_sftp_serveur, 22, _sftp_utilisateur, _sftp_mot_de_passe))
            {
                string _google_fr_xlsx_source = "";

                switch (_boutique){
                    case "talnevex.fr" :
                        _google_fr_xlsx_source = _chemin + @"OUT/flux-google-talnevex-fr.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-google-talnevex-fr.xlsx");
                        break;
                    case "brabevik-boutique.com":
                        _google_fr_xlsx_source = _chemin + @"OUT/flux-google-brabevik-boutique-com.xlsx";
                        Console.WriteLine("=> " + _chemin + @"OUT/flux-google-brabevik-boutique-com.xlsx");
                        break;
                }
                
                client.Connect();
                using (var fileStream = new FileStream(_google_fr_xlsx_source, FileMode.Open))
                {
                    client.BufferSize = 4 * 1024; // bypass Payload error large files
                    client.UploadFile(fileStream, Path.GetFileName(_google_fr_xlsx_source));
                }

                client.Disconnect();
            }

            Console.WriteLine("");
            Console.WriteLine("=> Fin Envois flux FTP");

            Console.WriteLine("");
            Console.WriteLine("=> Fin de la génération");
        }


             
        /// <summary>
        /// Turns an HTML description into plain text. Each pass removes the first "&lt;" and
        /// everything up to the next "&gt;" after it, so "&lt;p&gt;Table
        /// &lt;b&gt;chêne&lt;/b&gt;&lt;/p&gt;" becomes "Table chêne". The loop stops once a "&lt;"
        /// has no later "&gt;", and that "&lt;" stays along with the rest of the text. "&amp;gt;"
        /// and two symbols are then removed. If fewer than five non-space characters remain,
        /// alternative replaces the text without being stripped. Text longer than 600 characters is
        /// cut to 600 plus "...", and the result is trimmed.
        /// </summary>
        public static string traitement_description(string chaine, string alternative)
        {
            string stringResult = chaine;

            // The condition searches for ">" only after the first "<", so a ">" that comes before
            // any "<" is never used to end a tag.
            while(stringResult.IndexOf("<") != -1 && stringResult.IndexOf(">", stringResult.IndexOf("<")) != -1)
            {
                int start = stringResult.IndexOf("<"); 
                int end = stringResult.IndexOf(">", start);
                stringResult = stringResult.Substring(0, start) + stringResult.Substring(end+1);
            }
               
            stringResult = stringResult.Replace("&gt;","");
            stringResult = stringResult.Replace("✅","");
            stringResult = stringResult.Replace("➔","");

            // The length test uses the trimmed text, so five spaces around "ok" still count as too
            // short and the alternative is used instead.
            if (stringResult.Trim().Length < 5)
            {
                stringResult = alternative;
            }

            // This check runs on the text before trimming and also applies to the alternative; a
            // 700-character result becomes 603 characters.
            if(stringResult.Length > 600)
            {
                stringResult = stringResult.Substring(0,600) + "...";
            }

            return stringResult.Trim();
        }

        /// <summary>
        /// Trims the reference and replaces each of #, ., :, ;, /, ~ and space with a hyphen. For
        /// example, "Ref 12.5/B" becomes "Ref-12-5-B". Other characters, including an existing
        /// hyphen, are kept as they are.
        /// </summary>
        public static string netoyer_reference(string sku)
        {
            sku = sku.ToString().Trim().Replace("#","-").Replace(".", "-").Replace(":", "-").Replace(";", "-").Replace("/", "-").Replace("~", "-").Replace(" ", "-");
            return sku;
        }

        /// <summary>
        /// Scans the "flux" sheet of TRAM/flux-tram.xlsx from row 2 for the first row whose trimmed
        /// column A exactly equals sku, with a case-sensitive match. On a match it copies B into
        /// _description_tram and C into _gtin_tram when those cells are filled, then stops. With no
        /// match, it stops at the first empty A cell and leaves both fields unchanged. The workbook
        /// is opened and disposed on every call, so the cost grows with both sheet sizes.
        /// </summary>
        public static void recuperation_valeur_flux(string sku)
        {
            System.IO.FileInfo _flux_tram = new System.IO.FileInfo(_chemin + @"TRAM/flux-tram.xlsx");

            using (ExcelPackage _package = new ExcelPackage(_flux_tram))
            {
                ExcelWorksheet _flux_tram_wb = _package.Workbook.Worksheets["flux"];
                int i_line = 2;
                bool trouve = false;

                while (_flux_tram_wb.Cells["A" + i_line].Value != null && trouve == false)
                {
                    if (sku == "14-691-Navy-5-4182") {
                        Console.WriteLine("###" + netoyer_reference(_flux_tram_wb.Cells["A" + i_line].Value.ToString().Trim()) + "### == ###" + sku + "###");
                    }
                    
                    // The comparison trims the TRAM cell but does not clean it, matching the raw
                    // reference the caller passes in.
                    if (_flux_tram_wb.Cells["A" + i_line].Value.ToString().Trim() == sku)
                    {
                        if (_flux_tram_wb.Cells["B" + i_line].Value != null)
                        {
                            _description_tram = _flux_tram_wb.Cells["B" + i_line].Value.ToString().Trim();    
                        }

                        if (_flux_tram_wb.Cells["C" + i_line].Value != null)
                        {
                            _gtin_tram = _flux_tram_wb.Cells["C" + i_line].Value.ToString().Trim();
                        }
                        
                        // Setting trouve ends the loop at the first match, so a duplicate
                        // reference further down the sheet is never read.
                        trouve = true;
                    }

                    i_line++;  
                }
            }
          }
    
     }

}
