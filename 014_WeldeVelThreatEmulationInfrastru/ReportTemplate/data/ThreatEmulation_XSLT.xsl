<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a threat-emulation report XML into the HTML body of the printed report. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/">
    <h1>Threat Emulation Report</h1>
    <table border="1">
      <tr><td>File name</td><td><xsl:value-of select="//Document/FileName" /></td></tr>
      <tr><td>File type</td><td><xsl:value-of select="//Document/FileType" /></td></tr>
      <tr><td>Size</td><td><xsl:value-of select="//Document/FileSize" /></td></tr>
      <tr><td>MD5</td><td><xsl:value-of select="//Document/Md5" /></td></tr>
      <tr><td>SHA1</td><td><xsl:value-of select="//Document/Sha1" /></td></tr>
      <tr><td>Verdict</td><td><xsl:value-of select="//Document/Verdict" /></td></tr>
      <tr><td>Report date</td><td><xsl:value-of select="//reportDate" /></td></tr>
    </table>
    <xsl:for-each select="//ThreatType"><p>Threat: <xsl:value-of select="." /></p></xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
