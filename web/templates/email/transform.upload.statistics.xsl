<?xml version="1.0" encoding="utf-8"?>
<!-- The statistics mail of a processed upload, as plain text, from the report XML that
     MarkUploadCompleteResponse.ToXML writes. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/report">
    <xsl:for-each select="statistics">
      <xsl:text>Upload processed&#10;&#10;</xsl:text>
      <xsl:text>Client: </xsl:text><xsl:value-of select="client"/><xsl:text>&#10;</xsl:text>
      <xsl:text>File: </xsl:text><xsl:value-of select="file"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Opt-in: </xsl:text><xsl:value-of select="opt-in"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Opt-in consent: </xsl:text><xsl:value-of select="opt-in-consent"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Started: </xsl:text><xsl:value-of select="started"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Completed: </xsl:text><xsl:value-of select="completed"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Cells: </xsl:text><xsl:value-of select="cells"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Found: </xsl:text><xsl:value-of select="found"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Dispatched: </xsl:text><xsl:value-of select="dispatched"/><xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
