<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a plug-in's toc.xml (<toc title href><page title href id>...</toc>) into one page element
     for the program's help: titled by the plug-in, hrefs prefixed with plugins/<plugin_dir>/. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" />
  <xsl:param name="plugin_dir" />

  <xsl:template match="/toc">
    <page>
      <xsl:attribute name="title">
        <xsl:choose>
          <xsl:when test="@title"><xsl:value-of select="@title" /></xsl:when>
          <xsl:otherwise><xsl:value-of select="$plugin_dir" /></xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
      <xsl:attribute name="href">
        <xsl:value-of select="concat('plugins/', $plugin_dir, '/')" />
        <xsl:choose>
          <xsl:when test="@href"><xsl:value-of select="@href" /></xsl:when>
          <xsl:otherwise>index.html</xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
      <xsl:if test="@id"><xsl:attribute name="id"><xsl:value-of select="@id" /></xsl:attribute></xsl:if>
      <xsl:apply-templates select="page" />
    </page>
  </xsl:template>

  <xsl:template match="page">
    <page title="{@title}" href="{concat('plugins/', $plugin_dir, '/', @href)}">
      <xsl:if test="@id"><xsl:attribute name="id"><xsl:value-of select="@id" /></xsl:attribute></xsl:if>
      <xsl:apply-templates select="page" />
    </page>
  </xsl:template>
</xsl:stylesheet>
