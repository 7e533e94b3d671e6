// Stand-in for the XTemplate template engine, which no registry serves: only the members that
// WebsiteCreator calls. {name} takes the value added under that name; the block between
// <!-- BEGIN loop --> and <!-- END loop --> is repeated once per index of that loop, in the order
// the indexes were first added, its {field} taking that index's value, else the value added
// under that name. A name with no value becomes empty.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace XTemplate
{
    public class TemplateParser
    {
        public TemplateParser( string templateFile )
        {
            m_template = File.ReadAllText( templateFile );
        }

        public void AddObject( string name, string value )
        {
            m_objects[name] = value;
        }

        public void AddFieldToLoop( string loopName, string index, string fieldName, string value )
        {
            OrderedDictionary loop;
            if ( !m_loops.TryGetValue( loopName, out loop ) )
                m_loops[loopName] = loop = new OrderedDictionary();
            if ( !loop.Contains( index ) )
                loop.Add( index, new Dictionary<string, string>() );
            ( (Dictionary<string, string>) loop[index] )[fieldName] = value;
        }

        public string Parse()
        {
            return s_token.Replace( m_template, delegate( Match token )
            {
                if ( !token.Groups[1].Success )
                    return Lookup( null, token.Groups[3].Value );

                StringBuilder repeated = new StringBuilder();
                OrderedDictionary loop;
                if ( m_loops.TryGetValue( token.Groups[1].Value, out loop ) )
                {
                    foreach ( Dictionary<string, string> fields in loop.Values )
                        repeated.Append( s_placeholder.Replace( token.Groups[2].Value,
                            delegate( Match name ) { return Lookup( fields, name.Groups[1].Value ); } ) );
                }
                return repeated.ToString();
            } );
        }

        private string Lookup( Dictionary<string, string> fields, string name )
        {
            string value;
            if ( null != fields && fields.TryGetValue( name, out value ) )
                return value;
            return m_objects.TryGetValue( name, out value ) ? value : "";
        }

        private static readonly Regex s_token = new Regex( @"<!-- BEGIN (\w+) -->(.*?)<!-- END \1 -->|\{(\w+)\}", RegexOptions.Singleline );
        private static readonly Regex s_placeholder = new Regex( @"\{(\w+)\}" );

        private string m_template;
        private Dictionary<string, string> m_objects = new Dictionary<string, string>();
        private Dictionary<string, OrderedDictionary> m_loops = new Dictionary<string, OrderedDictionary>();
    }
}
