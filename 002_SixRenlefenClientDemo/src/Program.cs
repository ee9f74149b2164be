/*
 * Turns the command-line arguments and a semicolon-separated request file into a list of request
 * paths, then hands them to StreamingClientDemo. Main builds a Program and calls run. run checks
 * for four arguments, resolves the file name and calls parseFile. parseFile reads the file line by
 * line and sends each usable line, by its first field, to parseOneQuote, parseOneOrder or
 * parseOneNews. Each of these builds one path or rejects its line. The streaming client is started
 * only if parseFile returns true.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

#endregion

namespace Six.Renlefen.Client.Demo
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var p = new Program();
            p.run(args);
        }
      
        /// <summary>
        /// Parse a line in requests.txt relating to NEWS
        /// </summary>
        /// <param name="args"></param>
        /// <param name="prl"></param>
        /// <returns></returns>
        private bool parseOneNews(String[] args, out String prl)
        {
            // /rt/news
            // Src - Vendor (SX, RTRS, REUTERS_SXW, TSW, Delphi)
            // PRL: /rt/news?Src=\"SX\"
            if (!String.IsNullOrEmpty(args[1]))
                prl = "/rt/news?Src=\""+args[1]+"\"";
            else
                prl = "/rt/news";
            // Always true, so a NEWS line is never rejected. args[1] exists because parseFile
            // drops lines with fewer than three fields. For example, NEWS;SX;x yields
            // /rt/news?Src="SX" and NEWS;;x yields /rt/news.
            return true;
        }

        /// <summary>
        /// Parse a line in requests.txt relating to QUOTES
        /// </summary>
        /// <param name="args"></param>
        /// <param name="prl"></param>
        /// <returns></returns>
        private bool parseOneQuote(String[] args, out String prl)
        {
            // An out parameter must be assigned before any return; callers get the empty string on
            // rejection, and parseFile then adds nothing.
            prl = "";
            // STOCK;NSX;
            // STOCK;NSX;"Symbol";"Description";"Sector";"Bid_Price";"Bid_Size";"Ask_Price";"Ask_Size"
            // Market=NSX&~fields=Symbol;Description;Sector;Bid_Price;Bid_Size;Ask_Price;Ask_Size,/rt/stock/?Mkt="NSX"&Id="ATT"&~Fields="Symbol";"Description";"Sector";"Bid_Price";"Bid_Size";"Ask_Price";"Ask_Size",,
            // DERIVATIVE;NXT;"BPA3D9";0;,
            // /rt/derivative?Mkt="NXT"&underlyingsymbol="BPA3D9"&~ns=R5 B5 S5 D5 M2,/rt/derivative/?Mkt="NXT"&underlyingsymbol="BPA3D9",,
            // DERIVATIVE;NXT;"UBSN9b7x";"Strike";"Last_Price";"Bid_Size";"Bid_Price";"Ask_Price";"Ask_Size";"Volume";"Security_Status";"Number_Of_Trades"
            bool hasValue = !String.IsNullOrEmpty(args[2]); 
            // args[2], the market, always exists after parseFile's three-field check but may be
            // empty, as in QUOTE;STOCK;;x, which is rejected here.
            if (!hasValue)
            {
                Console.WriteLine("Third parameter in file (Market) can't be empty");
                return false;
            }
            // The type matches case-insensitively through ToUpper. The field list in args[3] is
            // optional because a line may have only three fields. Since parseFile splits on every
            // ';', only the fourth field reaches the path: QUOTE;STOCK;NSX;Symbol;Sector yields
            // /rt/stock/?Mkt="NSX"&~fields=Symbol.
            switch (args[1].ToUpper())
            {
	            case "STOCK":
                    if ((args.Length >= 4) && !String.IsNullOrEmpty(args[3]))
                        prl = "/rt/stock/?Mkt=\"" + args[2] + "\"&~fields=" + args[3]; 
                    else
                        prl = "/rt/stock/?Mkt=\"" + args[2] + "\"";
                    break;
                case "DERIVATIVE":
                    if ((args.Length >= 4) && !String.IsNullOrEmpty(args[3]))
                        prl = "/rt/derivative/?Mkt=\"" + args[2] + "\"&~fields=" + args[3]; 
                    else
                        prl = "/rt/derivative/?Mkt=\"" + args[2] + "\"";
                    break;
                // An unknown type drops only this line; parseFile keeps reading the rest of the
                // file.
                default:
                    Console.WriteLine("Invalid type :" + args[1]);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Parse a line in requests.txt relating to Orders
        /// </summary>
        /// <param name="args"></param>
        /// <param name="prl"></param>
        /// <returns></returns>
        private bool parseOneOrder(String[] args, out String prl)
        {
            // STOCK;NSX;"DC";"Status"
            // /rt/stock/order?Mkt="NSX"&Id="DC"&~fields="Status"
            // DERIVATIVE;NXT;ALL;"Order_Price";"Order_Quantity";"Order_Type";"Status";"Order_Submit_Time_Date";"Expiration_Time_Date";"Revision_Number";"Version";"Execution_Type";"Tick_Sensitive";"Open_Volume";"Closed_Volume";"Orderbook_ID";"Security_Status";"Closed_Volume_Report_Time";"Known_Order_Volume";"Round_Lot"
            // /rt/derivative/order
            // /rt/derivative/order?Mkt="NXT"&Id="ALL"&~fields="Order_Price";"Order_Quantity";"Order_Type";"Status";"Order_Submit_Time_Date";"Expiration_Time_Date";"Revision_Number";"Version";"Execution_Type";"Tick_Sensitive";"Open_Volume";"Closed_Volume";"Orderbook_ID";"Security_Status";"Closed_Volume_Report_Time";"Known_Order_Volume";"Round_Lot"
            prl = "";
            bool hasValue = !String.IsNullOrEmpty(args[2]); 
            if (!hasValue)
            {
                Console.WriteLine("Third parameter in file (Market) can't be empty");
                return false;
            }
            // Unlike quotes, orders require an Id. The Length test comes first because a
            // three-field line has no args[3], and indexing it would throw.
            hasValue = (args.Length >= 4) && !String.IsNullOrEmpty(args[3]);
            if (!hasValue)
            {
                Console.WriteLine("Fourth parameter in file (Id) can't be empty");
                return false;
            }

            // For example, ORDER;STOCK;NSX;DC gives /rt/stock/order?Mkt="NSX"&Id="DC", and
            // ORDER;STOCK;NSX;DC;Status appends &~fields=Status.
            switch (args[1].ToUpper())
            {
                case "STOCK":
                    if ((args.Length >= 5) && !String.IsNullOrEmpty(args[4]))
                        prl = "/rt/stock/order?Mkt=\"" + args[2] + "\"&Id=\"" + args[3]  + "\"&~fields=" + args[4];
                    else
                        prl = "/rt/stock/order?Mkt=\"" + args[2] + "\"&Id=\"" + args[3] + "\"";
                    break;
                // With a field list, the derivative path has the same shape as the stock one.
                // Without a field list, a market field exactly equal to ALL (case-sensitive) gives
                // the bare /rt/derivative/order with no query.
                case "DERIVATIVE":
                    if ((args.Length >= 5) && !String.IsNullOrEmpty(args[4]))
                        prl = "/rt/derivative/order?Mkt=\"" + args[2] + "\"&Id=\"" + args[3] + "\"&~fields=" + args[4];
                    else
                        if (args[2] == "ALL")
                            prl = "/rt/derivative/order";
                        else
                            prl = "/rt/derivative/order?Mkt=\"" + args[2] + "\"&Id=\"" + args[3] + "\"";
                    break;
                default:
                    Console.WriteLine("Invalid type :" + args[1]);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the configurationfile, all QUOTES and ORDERS and NEWS
        /// </summary>
        /// <param name="totalFilename"></param>
        /// <param name="prls"></param>
        /// <returns></returns>
        private bool parseFile(String totalFilename, out List<String> prls)
        {
            // The list is created before the try, so the out value is a valid list even when
            // reading throws.
            prls = new List<string>(10);
            StreamReader sr;
            // read all lines
            try
            {
                using (sr = new StreamReader(totalFilename))
                {
                    var oneLine = "";
                    String[] argParts;
                    String oneprl;
                    while (!sr.EndOfStream)
                    {
                        oneLine = sr.ReadLine();
                        // ReadLine returns null only at end of stream, so this guard only matters
                        // if the stream ends between the EndOfStream check and the read.
                        if (oneLine == null)
                            continue;
                        if (oneLine.StartsWith(";"))
                            // it is a comment
                            continue;
                        argParts = oneLine.Split(';');
                        if (argParts.Length < 3)
                            // to few parameters in file
                            continue;
                        // The first field chooses the parser, case-insensitively. A parser
                        // returning false drops just its own line. An unknown first field instead
                        // aborts the whole file, and run exits without connecting.
                        switch (argParts[0].ToUpper())
                        {
                            case "QUOTE":
                                if (parseOneQuote(argParts, out oneprl))
                                    prls.Add(oneprl);
                                break;
                            case "ORDER":
                                if (parseOneOrder(argParts, out oneprl))
                                    prls.Add(oneprl);
                                break;
                            case "NEWS":
                                if (parseOneNews(argParts, out oneprl))
                                    prls.Add(oneprl);
                                break;
                            default:
                                Console.WriteLine("Invalid type :" + argParts[0]); 
                                return false;
                        }
                    }
                }
            } // end try
            catch (Exception e)
            {
                // Any exception while opening or reading, such as a missing file, is printed and
                // turned into false, which makes run stop.
                Console.WriteLine("Error reading file " + totalFilename+" :" + e.Message);
                return false;
            }
            // An empty result still returns true, so run continues and the client logs in with no
            // requests to create.
            if (prls.Count == 0)
            {
                Console.WriteLine("No valid request found in file "+totalFilename);
            }
            return true;
        }


        public void run(string[] args)
        {
            // Expects exactly server:port, user id, password and request file name; any other
            // count prints usage and returns.
            if (args.Length != 4)
            {
                Console.WriteLine("Syntax: Six.Renlefen.Client.Demo server:port userid pwd requestfile");
                return;
            }
            var server = args[0];
            var userid = args[1];
            var pwd = args[2];
            var fileOfRequests = args[3];
            List<String> prls;

            var currentPath = "";
            String totalFilepath = "";
            // CodeBase is a file URI. LocalPath turns it into a file system path, so
            // GetDirectoryName gives the folder holding the assembly. That folder is also passed
            // on as the client's work directory.
            var codeBaseUri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            currentPath = Path.GetDirectoryName(codeBaseUri.LocalPath);
            // A relative request file name is resolved against the assembly folder, not the
            // process's current directory.
            if (Path.IsPathRooted(fileOfRequests))
                totalFilepath = fileOfRequests;
            else
                totalFilepath = Path.Combine(currentPath, fileOfRequests);

            if (! parseFile(totalFilepath, out prls))
                return;
            // Setup session parameters
            var servers = new List<RenlefenServerSettings>();
            var svr = new RenlefenServerSettings(server);
            servers.Add(svr);
            // One server, no proxy, reconnect with resubscribe and a 5-second reconnect interval.
            // Run blocks in its key loop until the user quits.
            var c = new StreamingClientDemo(servers, null, ReconnectStrategy.ReconnectResubscribe, 5, userid, pwd, prls, currentPath);
            c.Run();
            
        }
    } 
}
