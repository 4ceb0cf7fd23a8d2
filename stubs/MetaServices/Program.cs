// Stand-in for the MetaServices server, which can't be had here: it serves the two calls that the
// add-in makes, HealthCheck and GetSearchResults?PostType=Dictionary, from phonebook.csv beside it.
// Start: mono MetaServices.exe [prefix], by default http://localhost:9980/MetaServices/
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using SharedExtensions;
using SwyxMetaServices.AddIn;

namespace MetaServices
{
    public static class Program
    {
        public static void Main(string[] Args)
        {
            string Prefix = Args.Length > 0 ? Args[0] : "http://localhost:9980/MetaServices/";
            Start(Prefix);
            Console.WriteLine("MetaServices stand-in listening on " + Prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string Prefix)
        {
            // Columns: Name, MailAddress, Number, Type, Description
            List<string[]> Entries = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phonebook.csv")).Skip(1).Select(Line => Line.Split(';')).ToList();

            var Listener = new HttpListener();
            Listener.Prefixes.Add(Prefix);
            Listener.Start();

            new Thread(() =>
            {
                while (Listener.IsListening)
                {
                    HttpListenerContext Context;
                    try { Context = Listener.GetContext(); } catch (Exception) { return; }

                    try { Answer(Context, Entries); }
                    catch (Exception Error) { Console.Error.WriteLine(Error.Message); Context.Response.Abort(); }
                }
            }) { IsBackground = true }.Start();

            return Listener;
        }

        private static void Answer(HttpListenerContext Context, List<string[]> Entries)
        {
            string Path = Context.Request.Url.AbsolutePath;
            byte[] Body = new byte[0];

            if (Path.EndsWith("/HealthCheck"))
                Body = new[] { (byte)'1' };
            else if (Path.EndsWith("/GetSearchResults"))
                Body = Search((SerializableDictionary<string, string>)Context.Request.InputStream.ToObject(typeof(SerializableDictionary<string, string>)), Entries);
            else
                Context.Response.StatusCode = 404;

            Context.Response.ContentLength64 = Body.Length;
            Context.Response.OutputStream.Write(Body, 0, Body.Length);
            Context.Response.Close();
        }

        private static byte[] Search(SerializableDictionary<string, string> Query, List<string[]> Entries)
        {
            string Key = Query["SearchKey"];
            string Type = Query["SearchType"];

            if (Type == SearchType.ClientNumberResolution.ToString())
            {
                string[] Match = Entries.FirstOrDefault(Entry => Digits(Entry[2]) == Digits(Key));
                return Match == null ? new byte[0] : Match[0].ToXML(true);
            }

            // The Contact, Individual and Phonebook searches keep their type; the number searches look at the number only
            string Kind = new[] { "Contact", "Individual", "Phonebook" }.FirstOrDefault(Type.Contains);
            var Table = new DataTable("SearchResults");
            foreach (string Column in new[] { "Name", "MailAddress", "Number", "Type", "Description" })
                Table.Columns.Add(Column);

            foreach (string[] Entry in Entries)
            {
                string[] Fields = Type.Contains("Number") ? new[] { Entry[2] } : new[] { Entry[0], Entry[1], Entry[2], Entry[4] };

                if ((Kind == null || Entry[3] == Kind) && Fields.Any(Field => Field.Contains(Key, StringComparison.OrdinalIgnoreCase)))
                    Table.Rows.Add(Entry.Cast<object>().ToArray());
            }

            return Table.Rows.Count == 0 ? new byte[0] : Table.ToXML(true);
        }

        private static string Digits(string Number)
        {
            return Regex.Replace(Number, @"\D", string.Empty);
        }
    }
}
