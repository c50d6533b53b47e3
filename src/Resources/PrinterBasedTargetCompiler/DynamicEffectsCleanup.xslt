<?xml version="1.0" encoding="utf-8"?>
<!-- Tidies a chapter after DynamicEffectsRuntime.xslt: TorbeTra elements that are left give up their content to
     their parent, and TorbeTra attributes go. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:TorbeTra="urn:teltatro:torbetra"
    exclude-result-prefixes="TorbeTra">

  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()" /></xsl:copy>
  </xsl:template>

  <xsl:template match="*">
    <xsl:element name="{local-name()}" namespace="{namespace-uri()}"><xsl:apply-templates select="@*|node()" /></xsl:element>
  </xsl:template>

  <xsl:template match="TorbeTra:*">
    <xsl:apply-templates select="node()" />
  </xsl:template>

  <xsl:template match="@TorbeTra:*" />
</xsl:stylesheet>
