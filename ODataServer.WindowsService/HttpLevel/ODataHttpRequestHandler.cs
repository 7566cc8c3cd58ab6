/*
 * Serves read-only OData JSON for GET requests under the URL prefix: the service document at the
 * prefix itself, CSDL XML at $metadata, all rows of a table at the prefix plus the table name, and
 * one row at name(key). HandleODataRequest matches the path with a regex, picks the table from the
 * data set and tries its branches in order, so the method check comes before every path check.
 * Metadata is built from each table's columns, primary key and "EntityType" extended property.
 * Every answer, errors included, goes through Write, which sets the status, type, OData-Version
 * header and length, then closes the stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using ODataServer.HttpLevel.SystemWrappers.HttpListener;

namespace ODataServer.HttpLevel
{
    /// <summary>
    /// A read-only OData v4 JSON service over a data set: each table is an entity set, its primary key the entity key.
    /// </summary>
    public class ODataHttpRequestHandler
    {
        /// <summary>
        /// These are the CSDL XML namespaces: the root envelope uses the edmx one with an explicit
        /// prefix, and the schema and its children use the edm one.
        /// </summary>
        private static readonly XNamespace edmx = "http://docs.oasis-open.org/odata/ns/edmx";
        private static readonly XNamespace edm = "http://docs.oasis-open.org/odata/ns/edm";

        private readonly string _urlPrefix;
        private readonly DataSet _data;

        public ODataHttpRequestHandler(string urlPrefix, DataSet data)
        {
            _urlPrefix = urlPrefix;
            _data = data;
        }

        public void HandleODataRequest(HttpListenerContextWrapper context)
        {
            string path = context.Request.Url.AbsolutePath;
            string root = context.Request.Url.GetLeftPart(UriPartial.Authority) + _urlPrefix;
            // Group 1 is the set name and group 2 the optional text inside the parentheses:
            // "/odata/Products(5)" gives Products and 5. The bare prefix and "$metadata" fail to
            // match, because \w+ needs at least one word character, and each of them has its own
            // branch that runs first.
            Match match = Regex.Match(path, "^" + Regex.Escape(_urlPrefix) + @"(\w+)(?:\((.+)\))?$");
            // The table is null when the path does not match or the data set has no table of that
            // name, as for Suppliers.
            DataTable table = match.Success ? _data.Tables[match.Groups[1].Value] : null;

            if (context.Request.HttpMethod != "GET")
            {
                WriteError(context, 405, "MethodNotAllowed", "The service is read-only.");
            }
            else if (path == _urlPrefix)
            {
                WriteJson(context, new Dictionary<string, object>
                {
                    { "@odata.context", root + "$metadata" },
                    { "value", Tables().Select(t => new Dictionary<string, object> { { "name", t.TableName }, { "kind", "EntitySet" }, { "url", t.TableName } }) }
                });
            }
            else if (path == _urlPrefix + "$metadata")
            {
                Write(context, 200, "application/xml", GetMetadata().ToString());
            }
            else if (table == null)
            {
                WriteError(context, 404, "NotFound", "Resource not found for the segment '" + path + "'.");
            }
            else if (!match.Groups[2].Success)
            {
                WriteJson(context, new Dictionary<string, object>
                {
                    { "@odata.context", root + "$metadata#" + table.TableName },
                    { "value", table.Rows.Cast<DataRow>().Select(ToDictionary) }
                });
            }
            else
            {
                DataRow row = FindRow(table, match.Groups[2].Value);
                if (row == null)
                {
                    WriteError(context, 404, "NotFound", "No entity in " + table.TableName + " has the key " + match.Groups[2].Value + ".");
                    return;
                }
                // The context entry goes in first, so a column named "@odata.context" would make
                // Add throw.
                var entity = new Dictionary<string, object> { { "@odata.context", root + "$metadata#" + table.TableName + "/$entity" } };
                foreach (var property in ToDictionary(row))
                    entity.Add(property.Key, property.Value);
                WriteJson(context, entity);
            }
        }

        private IEnumerable<DataTable> Tables()
        {
            return _data.Tables.Cast<DataTable>();
        }

        private static string EntityTypeName(DataTable table)
        {
            // Every table needs this property, because a null name makes the XAttribute
            // constructors in GetMetadata throw.
            return (string)table.ExtendedProperties["EntityType"];
        }

        private XElement GetMetadata()
        {
            // Type names come from the CLR type, e.g. Decimal gives Edm.Decimal. A nullable column
            // gets no Nullable attribute because XElement skips null content. Entity sets are
            // qualified with the data set name, e.g. NorthWind.Product.
            var schema = new XElement(edm + "Schema", new XAttribute("Namespace", _data.DataSetName),
                Tables().Select(t => new XElement(edm + "EntityType", new XAttribute("Name", EntityTypeName(t)),
                    new XElement(edm + "Key", t.PrimaryKey.Select(c => new XElement(edm + "PropertyRef", new XAttribute("Name", c.ColumnName)))),
                    t.Columns.Cast<DataColumn>().Select(c => new XElement(edm + "Property",
                        new XAttribute("Name", c.ColumnName),
                        new XAttribute("Type", "Edm." + c.DataType.Name),
                        c.AllowDBNull ? null : new XAttribute("Nullable", "false"))))),
                new XElement(edm + "EntityContainer", new XAttribute("Name", "Container"),
                    Tables().Select(t => new XElement(edm + "EntitySet",
                        new XAttribute("Name", t.TableName),
                        new XAttribute("EntityType", _data.DataSetName + "." + EntityTypeName(t))))));

            return new XElement(edmx + "Edmx", new XAttribute("Version", "4.0"), new XAttribute(XNamespace.Xmlns + "edmx", edmx),
                new XElement(edmx + "DataServices", schema));
        }

        private static DataRow FindRow(DataTable table, string key)
        {
            try
            {
                // The key text is converted to the first key column's type with the invariant
                // culture, e.g. "5" becomes Int32 5. Find returns null when no row has that key.
                return table.Rows.Find(Convert.ChangeType(key, table.PrimaryKey[0].DataType, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return null;
            }
        }

        private static Dictionary<string, object> ToDictionary(DataRow row)
        {
            // DBNull becomes null, so the serializer writes JSON null.
            return row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row.IsNull(c) ? null : row[c]);
        }

        private static void WriteError(HttpListenerContextWrapper context, int statusCode, string code, string message)
        {
            Write(context, statusCode, "application/json", new JavaScriptSerializer().Serialize(new { error = new { code, message } }));
        }

        private static void WriteJson(HttpListenerContextWrapper context, object value)
        {
            Write(context, 200, "application/json;odata.metadata=minimal", new JavaScriptSerializer().Serialize(value));
        }

        private static void Write(HttpListenerContextWrapper context, int statusCode, string contentType, string body)
        {
            // The body is encoded first so that ContentLength64 is the byte count, which exceeds
            // the character count once non-ASCII text is present.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Headers["OData-Version"] = "4.0";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }
    }
}
