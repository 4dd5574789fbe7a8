/*
 * Reads the XML file named by the first argument and runs two XSLT stylesheets from beside the
 * executable over it, writing temp/feats.blk and temp/feats.txt there. One parsed document and one
 * transform object serve both runs, with the transform reloaded before the second. Any exception
 * is written to appErrorLog.txt and returns -1; success returns 0.
 */
namespace SyroDex {
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Xsl;
    using System.Xml.XPath;

    class Program {
        static int Main(string[] args) {
            XmlTextReader reader = null;
            FileStream fstream = null;
            try {
                Module[] exeArray = Assembly.GetExecutingAssembly().GetModules();
                // With no arguments this throws IndexOutOfRangeException, which the catch logs.
                string xmlFile = args[0];
                string outBlkFile = Path.Combine( Path.GetDirectoryName( exeArray[0].FullyQualifiedName ), "temp", "feats.blk" );
                string outTxtFile = Path.Combine( Path.GetDirectoryName( exeArray[0].FullyQualifiedName ), "temp", "feats.txt" );
                string xsltPath = Path.Combine( Path.GetDirectoryName( exeArray[0].FullyQualifiedName ), "features.xslt" );
                string xsltPath2 = Path.Combine( Path.GetDirectoryName( exeArray[0].FullyQualifiedName ), "gridtemplate.xslt" );

                // Creates the temp folder so the output streams can open; an existing folder is
                // left as is.
                Directory.CreateDirectory( Path.GetDirectoryName( outBlkFile ) );
                reader = new XmlTextReader(xmlFile);
                // A null resolver keeps the reader from fetching external DTDs or entities.
                reader.XmlResolver = null;
                XPathDocument document = new XPathDocument(reader);
                XslCompiledTransform myXslTrans = new XslCompiledTransform();
                // FileMode.Create overwrites any earlier output.
                fstream = new FileStream(outBlkFile, System.IO.FileMode.Create);               
                myXslTrans.Load( xsltPath );
                myXslTrans.Transform( document, null, fstream );
                fstream.Close();
                fstream.Dispose();

                fstream = new FileStream( outTxtFile, System.IO.FileMode.Create );
                myXslTrans.Load( xsltPath2 );
                myXslTrans.Transform( document, null, fstream );
                fstream.Close();
                fstream.Dispose();

                reader.Close();
            } catch ( Exception ex ) {
                if ( fstream != null ) fstream.Close();
                if ( reader != null ) reader.Close();
                Module[] exeArray1 = Assembly.GetExecutingAssembly().GetModules();
                string errorLog = Path.Combine( Path.GetDirectoryName( exeArray1[0].FullyQualifiedName ), "appErrorLog.txt" );
                // The log is overwritten each time, so it holds only the latest error message.
                StreamWriter logWriter = new StreamWriter( errorLog );
                logWriter.WriteLine( ex.Message );
                logWriter.Close();
                return -1;
            }
            return 0;
        }
    }
}
