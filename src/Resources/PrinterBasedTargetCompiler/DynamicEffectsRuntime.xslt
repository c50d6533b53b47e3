<?xml version="1.0" encoding="utf-8"?>
<!-- Runs over each chapter of a dynamic EPUB: turns the effects into the markup that the runtime scripts drive, and
     resolves the link lists, which need every chapter. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:TorbeTra="urn:teltatro:torbetra"
    xmlns:c="urn:teltatro:compiler" exclude-result-prefixes="c TorbeTra">

  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()" /></xsl:copy>
  </xsl:template>

  <xsl:template match="TorbeTra:popup">
    <span class="MCTextPopup {@class}">
      <a class="MCTextPopupHotSpot" href="javascript:void(0);"><xsl:apply-templates select="TorbeTra:popupHead/node()" /></a>
      <span class="MCTextPopupBody popupBody"><span class="MCTextPopupArrow"></span><xsl:apply-templates select="TorbeTra:popupBody/node()" /></span>
    </span>
  </xsl:template>

  <!-- Each part of an effect is the element that its exported style names: the tag, with the part's own name among its
       classes beside the class it was given. -->
  <xsl:template match="TorbeTra:expanding">
    <span class="MCExpanding expanding {@class}">
      <a class="MCExpandingHead expandingHead {TorbeTra:expandingHead/@class}" href="javascript:void(0);"><xsl:apply-templates select="TorbeTra:expandingHead/node()" /></a>
      <span class="MCExpandingBody expandingBody {TorbeTra:expandingBody/@class}"><xsl:apply-templates select="TorbeTra:expandingBody/node()" /></span>
    </span>
  </xsl:template>

  <xsl:template match="TorbeTra:dropDown">
    <div class="MCDropDown dropDown {@class}">
      <span class="MCDropDownHead dropDownHead {TorbeTra:dropDownHead/@class}">
        <a class="MCDropDownHotSpot dropDownHotspot {TorbeTra:dropDownHead//TorbeTra:dropDownHotspot/@class}" href="javascript:void(0);"><xsl:apply-templates select="TorbeTra:dropDownHead//TorbeTra:dropDownHotspot/node()" /></a>
      </span>
      <div class="MCDropDownBody dropDownBody {TorbeTra:dropDownBody/@class}"><xsl:apply-templates select="TorbeTra:dropDownBody/node()" /></div>
    </div>
  </xsl:template>

  <xsl:template match="TorbeTra:toggler">
    <a class="MCToggler toggler {@class}" href="javascript:void(0);" data-mc-targets="{@targets}"><xsl:apply-templates select="node()" /></a>
  </xsl:template>

  <xsl:template match="TorbeTra:keywordLink">
    <xsl:choose>
      <xsl:when test="c:IsList(string(@style), 'keywordLink', string(@class))">
        <xsl:copy-of select="c:ProcessKeywordTermAsList(string(@terms))" />
      </xsl:when>
      <xsl:otherwise>
        <a class="MCKeywordLink" href="javascript:void(0);" data-mc-keywords="{@terms}"><img src="Resources/Images/Transparent.gif" alt="{c:get_KeywordLinkIconAltText()}" /><xsl:value-of select="c:get_KeywordLinkText()" /></a>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="TorbeTra:conceptLink">
    <xsl:choose>
      <xsl:when test="c:IsList(string(@style), 'conceptLink', string(@class))">
        <xsl:copy-of select="c:ProcessConceptAsList(string(@terms))" />
      </xsl:when>
      <xsl:otherwise>
        <a class="MCConceptLink" href="javascript:void(0);" data-mc-concepts="{@terms}"><img src="Resources/Images/Transparent.gif" alt="{c:get_ConceptLinkIconAltText()}" /><xsl:value-of select="c:get_ConceptLinkText()" /></a>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="TorbeTra:relatedTopics">
    <xsl:choose>
      <xsl:when test="c:IsList(string(@style), 'relatedTopics', string(@class))">
        <xsl:copy-of select="c:ProcessRelatedTopicsAsList(string(@data-mc-topics))" />
      </xsl:when>
      <xsl:otherwise>
        <a class="MCRelatedTopics" href="javascript:void(0);" data-mc-topics="{@data-mc-topics}"><img src="Resources/Images/Transparent.gif" alt="{c:get_RelatedTopicsIconAltText()}" /><xsl:value-of select="c:get_RelatedTopicsText()" /></a>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
