<?xml version="1.0" encoding="utf-8"?>
<!-- Runs over each topic of a dynamic EPUB: copies the topic and replaces each effect element by what the compiler's
     helpers make of it. Links, lists and popups are finished per chapter by DynamicEffectsRuntime.xslt. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:TorbeTra="urn:teltatro:torbetra"
    xmlns:c="urn:teltatro:compiler" exclude-result-prefixes="c">
  <xsl:param name="content_dir" />
  <xsl:param name="topic_dir" />

  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()" /></xsl:copy>
  </xsl:template>

  <xsl:template match="head">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()" />
      <link rel="stylesheet" type="text/css" href="{$content_dir}Resources/Stylesheets/TextEffects.css" />
      <script type="text/javascript" src="{$content_dir}Resources/Scripts/TorbeTraGlobal.js"></script>
      <script type="text/javascript" src="{$content_dir}Resources/Scripts/TorbeTraTextEffects.js"></script>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="body">
    <xsl:copy>
      <xsl:attribute name="data-mc-title"><xsl:value-of select="c:get_CurrentTitle()" /></xsl:attribute>
      <xsl:apply-templates select="@*|node()" />
    </xsl:copy>
  </xsl:template>

  <!-- ProcessFootnote takes the footnote's content as markup: its elements, and its text with &, < and " escaped. -->
  <xsl:template match="TorbeTra:footnote">
    <xsl:variable name="markup"><xsl:apply-templates select="node()" mode="markup" /></xsl:variable>
    <xsl:copy-of select="c:ProcessFootnote(string($markup))" />
  </xsl:template>

  <xsl:template match="*" mode="markup">
    <xsl:value-of select="concat('&lt;', name())" />
    <xsl:for-each select="@*">
      <xsl:value-of select="concat(' ', name(), '=&quot;')" />
      <xsl:call-template name="escape"><xsl:with-param name="text" select="." /></xsl:call-template>
      <xsl:text>"</xsl:text>
    </xsl:for-each>
    <xsl:text>&gt;</xsl:text>
    <xsl:apply-templates select="node()" mode="markup" />
    <xsl:value-of select="concat('&lt;/', name(), '&gt;')" />
  </xsl:template>

  <xsl:template match="text()" mode="markup">
    <xsl:call-template name="escape"><xsl:with-param name="text" select="." /></xsl:call-template>
  </xsl:template>

  <xsl:template name="escape">
    <xsl:param name="text" />
    <!-- The first of &, < and " in the text. -->
    <xsl:variable name="char" select="substring(translate($text, translate($text, '&amp;&lt;&quot;', ''), ''), 1, 1)" />
    <xsl:choose>
      <xsl:when test="$char = ''"><xsl:value-of select="$text" /></xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="substring-before($text, $char)" />
        <xsl:choose>
          <xsl:when test="$char = '&amp;'">&amp;amp;</xsl:when>
          <xsl:when test="$char = '&lt;'">&amp;lt;</xsl:when>
          <xsl:otherwise>&amp;quot;</xsl:otherwise>
        </xsl:choose>
        <xsl:call-template name="escape"><xsl:with-param name="text" select="substring-after($text, $char)" /></xsl:call-template>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="TorbeTra:glossaryTerm">
    <xsl:copy-of select="c:ProcessDynamicGlossaryTerm(string(.), string(@class))" />
  </xsl:template>

  <!-- An index keyword becomes an anchor per term, which keyword links and the index find. -->
  <xsl:template match="TorbeTra:keyword">
    <xsl:call-template name="term-anchors">
      <xsl:with-param name="terms" select="concat(@term, ';')" />
      <xsl:with-param name="id" select="generate-id()" />
    </xsl:call-template>
  </xsl:template>

  <xsl:template name="term-anchors">
    <xsl:param name="terms" />
    <xsl:param name="id" />
    <xsl:param name="n" select="1" />
    <xsl:variable name="term" select="normalize-space(substring-before($terms, ';'))" />
    <xsl:if test="$term != ''">
      <a data-kterm="{$term}" name="kanchor_{$id}_{$n}"></a>
    </xsl:if>
    <xsl:if test="contains(substring-after($terms, ';'), ';')">
      <xsl:call-template name="term-anchors">
        <xsl:with-param name="terms" select="substring-after($terms, ';')" />
        <xsl:with-param name="id" select="$id" />
        <xsl:with-param name="n" select="$n + 1" />
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- Related topics are collected here, where the topic's own folder is known, and listed per chapter. -->
  <xsl:template match="TorbeTra:relatedTopics">
    <xsl:copy>
      <xsl:apply-templates select="@*" />
      <xsl:attribute name="data-mc-topics"><xsl:value-of select="c:ProcessRelatedTopics(TorbeTra:relatedTopic)" /></xsl:attribute>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="object[@src]">
    <xsl:choose>
      <xsl:when test="c:IsVideoOfType(., 'youtube') or c:IsVideoOfType(., 'vimeo')">
        <iframe class="{@class}" src="{@src}{c:GenerateQuery(.)}">
          <xsl:copy-of select="@width|@height" />
          <xsl:if test="c:UsesTransparent(concat('.', @class))">
            <xsl:attribute name="data-mc-transparent"><xsl:value-of select="c:PrependTransparent(concat('.', @class))" /></xsl:attribute>
          </xsl:if>
        </iframe>
      </xsl:when>
      <xsl:when test="c:IsVideoOfType(., 'html5')">
        <video class="{@class}" controls="controls"><source src="{@src}" type="{c:GetVideoType(string(@src))}" /></video>
      </xsl:when>
      <xsl:otherwise>
        <xsl:copy><xsl:apply-templates select="@*|node()" /></xsl:copy>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="img">
    <xsl:choose>
      <xsl:when test="c:IsImageThumbnail(string(@style), string(@class))">
        <span class="MCPopupThumbnailLink" data-mc-thumbnail-type="{c:get_ThumbnailType()}">
          <img class="MCPopupThumbnail {@class}" src="{@data-mc-thumbnail-src}" alt="{@alt}" />
          <img class="MCPopupFullImage" src="{@src}" alt="{@alt}" style="display: none" />
        </span>
      </xsl:when>
      <xsl:otherwise>
        <xsl:copy><xsl:apply-templates select="@*|node()" /></xsl:copy>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="TorbeTra:dropDownHotspot">
    <xsl:copy>
      <xsl:apply-templates select="@*" />
      <img class="MCDropDownIcon" src="{$content_dir}Resources/Images/Transparent.gif" alt="{c:get_DropDownClosedAltText()}" data-mc-alt2="{c:get_DropDownOpenAltText()}" />
      <xsl:apply-templates select="node()" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="TorbeTra:expandingHead">
    <xsl:copy>
      <xsl:apply-templates select="@*" />
      <img class="MCExpandingIcon" src="{$content_dir}Resources/Images/Transparent.gif" alt="{c:get_ExpandingClosedAltText()}" data-mc-alt2="{c:get_ExpandingOpenAltText()}" />
      <xsl:apply-templates select="node()" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="TorbeTra:toggler">
    <xsl:copy>
      <xsl:apply-templates select="@*" />
      <img class="MCTogglerIcon" src="{$content_dir}Resources/Images/Transparent.gif" alt="{c:get_TogglerClosedAltText()}" data-mc-alt2="{c:get_TogglerOpenAltText()}" />
      <xsl:apply-templates select="node()" />
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
