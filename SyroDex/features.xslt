<?xml version="1.0" encoding="utf-8"?>
<!-- temp/feats.blk: one line per feature: number, row, col and reporter name, tab-separated -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="us-ascii"/>
  <xsl:template match="/">
    <xsl:for-each select="//feature">
      <xsl:value-of select="concat(@number, '&#9;', @row, '&#9;', @col, '&#9;', reporter/@name, '&#10;')"/>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
