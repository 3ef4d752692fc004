<?xml version="1.0" encoding="utf-8"?>
<!-- Main report (024 ReportBuilder): eValidatorReport with pages, context, results, groups of
     checks with their findings, infos and hyperlinks, and panels with sections. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/eValidatorReport">
    <html>
      <head>
        <meta charset="utf-8"/>
        <title><xsl:value-of select="context/item[@i18n='__I18N_RPT_PROFILE']"/></title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          table { border-collapse: collapse; }
          td, th { border: 1px solid #ccc; padding: 2px 6px; text-align: left; vertical-align: top; }
          tr.border_top td { border-top: 2px solid #000; }
          .group { margin-left: 1em; }
          .info { color: #555; }
        </style>
      </head>
      <body>
        <img src="files/logo.png" alt=""/>
        <h1>
          <xsl:value-of select="context/item[@i18n='__I18N_RPT_HEADER_TITLE']"/>
          <xsl:if test="not(normalize-space(context/item[@i18n='__I18N_RPT_HEADER_TITLE']))">
            <xsl:value-of select="context/item[@i18n='__I18N_RPT_PROFILE']"/>
          </xsl:if>
        </h1>
        <p><xsl:value-of select="context/item[@i18n='__I18N_RPT_HEADER_DESCRIPTION']"/></p>
        <xsl:apply-templates select="pages"/>
        <xsl:apply-templates select="context"/>
        <xsl:apply-templates select="results"/>
        <xsl:apply-templates select="group[not(@visible='false')]"/>
        <xsl:apply-templates select="panel"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="pages">
    <p class="pages">
      <xsl:for-each select="page">
        <a href="{.}"><xsl:value-of select="@page"/></a>
        <xsl:text> </xsl:text>
      </xsl:for-each>
    </p>
  </xsl:template>

  <xsl:template match="context">
    <table class="context">
      <xsl:for-each select="item[normalize-space(.) != '' and not(contains(@i18n, 'FOLD_ALL'))]">
        <tr>
          <th><xsl:call-template name="label"/></th>
          <td><xsl:value-of select="."/></td>
        </tr>
      </xsl:for-each>
    </table>
    <xsl:if test="changedsettings/changedsetting">
      <h3><xsl:value-of select="changedsettings/@name"/></h3>
      <table class="changedsettings">
        <tr>
          <th><xsl:value-of select="changedsettings/changedsetting[1]/name/@name"/></th>
          <th><xsl:value-of select="changedsettings/@OLD"/></th>
          <th><xsl:value-of select="changedsettings/@NEW"/></th>
        </tr>
        <xsl:for-each select="changedsettings/changedsetting">
          <tr>
            <td><xsl:value-of select="name"/></td>
            <td><xsl:value-of select="changedsetting_value_old"/></td>
            <td><xsl:value-of select="changedsetting_value_new"/></td>
          </tr>
        </xsl:for-each>
      </table>
    </xsl:if>
  </xsl:template>

  <!-- A context item's label, or its key when it has no translation. -->
  <xsl:template name="label">
    <xsl:choose>
      <xsl:when test="normalize-space(@name)"><xsl:value-of select="@name"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="@i18n"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="results">
    <table class="results">
      <tr>
        <xsl:for-each select="severity">
          <td class="severity" style="color:{@reportcolor}">
            <xsl:value-of select="@name"/>: <span class="count"><xsl:value-of select="@count"/></span>
          </td>
        </xsl:for-each>
      </tr>
    </table>
  </xsl:template>

  <xsl:template match="group">
    <div class="group">
      <h2 style="color:{results/@reportcolor}"><xsl:value-of select="name"/></h2>
      <xsl:apply-templates select="results"/>
      <xsl:apply-templates select="check[not(@visible='false')]"/>
      <xsl:apply-templates select="group[not(@visible='false')]"/>
    </div>
  </xsl:template>

  <xsl:template match="check">
    <div class="check">
      <h3>
        <span style="color:{result/@reportcolor}"><xsl:value-of select="description"/></span>
        <xsl:text> </xsl:text>
        <span class="result"><xsl:value-of select="result/@name"/><xsl:value-of select="@ok_text"/></span>
      </h3>
      <p class="help"><xsl:value-of select="help"/></p>
      <xsl:apply-templates select="findings/subject"/>
      <xsl:if test="findings/count">
        <p class="count"><xsl:value-of select="findings/count"/></p>
      </xsl:if>
    </div>
  </xsl:template>

  <xsl:template match="subject">
    <table class="subject">
      <tr><th><xsl:value-of select="details"/></th></tr>
      <xsl:for-each select="finding|link">
        <tr>
          <td>
            <xsl:if test="../infoonly"><xsl:attribute name="class">info</xsl:attribute></xsl:if>
            <xsl:apply-templates select="."/>
          </td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>

  <!-- Raw-text findings hold markup, the others plain text. -->
  <xsl:template match="finding">
    <xsl:choose>
      <xsl:when test="@raw='true'"><xsl:copy-of select="node()"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="."/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- Links are written with their href (links to sub-reports hold the address as text). -->
  <xsl:template match="link">
    <xsl:variable name="href">
      <xsl:choose>
        <xsl:when test="@href"><xsl:value-of select="@href"/></xsl:when>
        <xsl:otherwise><xsl:value-of select="."/></xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <a href="{$href}">
      <xsl:if test="@target"><xsl:attribute name="target"><xsl:value-of select="@target"/></xsl:attribute></xsl:if>
      <xsl:value-of select="."/>
    </a>
  </xsl:template>

  <xsl:template match="panel">
    <div class="panel">
      <h2><xsl:value-of select="title"/></h2>
      <xsl:apply-templates select="section|panel"/>
    </div>
  </xsl:template>

  <xsl:template match="section">
    <h3><xsl:value-of select="title"/></h3>
    <table class="section">
      <xsl:for-each select="table/tr">
        <tr>
          <xsl:if test="@border_top='true'"><xsl:attribute name="class">border_top</xsl:attribute></xsl:if>
          <xsl:for-each select="th|td">
            <xsl:element name="{local-name()}">
              <xsl:if test="@style"><xsl:attribute name="style"><xsl:value-of select="@style"/></xsl:attribute></xsl:if>
              <xsl:copy-of select="node()"/>
            </xsl:element>
          </xsl:for-each>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
