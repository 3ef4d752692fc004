<?xml version="1.0" encoding="utf-8"?>
<!-- Profile report (018 ProfileData.GetProfileReport): ProfileReport with settings, severities
     and the tree of groups and loops with their rules, implementations and parameters. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/ProfileReport">
    <html>
      <head>
        <meta charset="utf-8"/>
        <title><xsl:value-of select="@name"/></title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          table { border-collapse: collapse; }
          td, th { border: 1px solid #ccc; padding: 2px 6px; text-align: left; vertical-align: top; }
          .item { margin-left: 1em; }
        </style>
      </head>
      <body>
        <h1><xsl:value-of select="@name"/></h1>
        <p><xsl:value-of select="@format"/><xsl:text> </xsl:text><xsl:value-of select="@version"/><xsl:text> </xsl:text><xsl:value-of select="@based_on"/></p>
        <table class="settings">
          <xsl:for-each select="settings/setting">
            <tr><th><xsl:value-of select="@name"/></th><td><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
        </table>
        <table class="severities">
          <xsl:for-each select="severities/severity">
            <tr><th><xsl:value-of select="@level"/></th><td style="color:{@reportcolor}"><xsl:value-of select="@name"/></td></tr>
          </xsl:for-each>
        </table>
        <xsl:apply-templates select="group|loop"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="group|loop">
    <div class="item">
      <h2><xsl:value-of select="fullname"/></h2>
      <xsl:if test="@foreach"><p class="foreach"><xsl:value-of select="@foreach"/></p></xsl:if>
      <p class="help"><xsl:value-of select="help"/></p>
      <xsl:apply-templates select="rule|group|loop"/>
    </div>
  </xsl:template>

  <xsl:template match="rule">
    <div class="item">
      <h3 style="color:{@reportcolor}"><xsl:value-of select="@name"/> (<xsl:value-of select="@levelname"/>)</h3>
      <p class="shorttext"><xsl:value-of select="shorttext"/></p>
      <p class="help"><xsl:value-of select="help"/></p>
      <xsl:for-each select="implementation">
        <table class="implementation">
          <tr><th><xsl:value-of select="meta"/></th><td><xsl:value-of select="help"/> (<xsl:value-of select="lickey"/>)</td></tr>
          <xsl:for-each select="param">
            <tr><th><xsl:value-of select="@name"/></th><td><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
        </table>
      </xsl:for-each>
    </div>
  </xsl:template>
</xsl:stylesheet>
