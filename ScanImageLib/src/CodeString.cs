namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// Struct to hold codestrings used in LZW
    /// </summary>
    struct CodeString
    {
        /// <summary>
        /// A struct, so changing a copied entry leaves the table's own entry unchanged.
        /// </summary>
        public int nextAsIndex;
        public int length;
        public byte value;
        public byte firstchar;
    }
}
