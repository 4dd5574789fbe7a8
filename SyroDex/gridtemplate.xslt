<?xml version="1.0" encoding="utf-8"?>
<!-- temp/feats.txt: the grid of the layout, one key<TAB>value line each -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="us-ascii"/>
  <xsl:template match="/">
    <xsl:for-each select="//layout">
      <xsl:value-of select="concat('Name&#9;', @name, '&#10;')"/>
      <xsl:value-of select="concat('Rows&#9;', @rows, '&#10;')"/>
      <xsl:value-of select="concat('Columns&#9;', @cols, '&#10;')"/>
      <xsl:value-of select="concat('Features&#9;', count(feature), '&#10;')"/>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
