<?xml version="1.0" encoding="utf-8"?>
<!-- The statistics mail of a completed broadcast, as plain text, from the report XML that
     MarkBroadcastCompleteResponse.ToXML writes. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/report">
    <xsl:for-each select="statistics">
      <xsl:text>Broadcast processed&#10;&#10;</xsl:text>
      <xsl:text>Client: </xsl:text><xsl:value-of select="client"/><xsl:text>&#10;</xsl:text>
      <xsl:text>User: </xsl:text><xsl:value-of select="user"/><xsl:text>&#10;</xsl:text>
      <xsl:text>From: </xsl:text><xsl:value-of select="did"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Tags: </xsl:text><xsl:value-of select="tags"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Message: </xsl:text><xsl:value-of select="message"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Started: </xsl:text><xsl:value-of select="started"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Completed: </xsl:text><xsl:value-of select="completed"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Cells: </xsl:text><xsl:value-of select="cells"/><xsl:text>&#10;</xsl:text>
      <xsl:text>Sent: </xsl:text><xsl:value-of select="sent"/><xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
