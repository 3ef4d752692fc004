<?xml version="1.0" encoding="utf-8"?>
<!-- Summary report (024 ReportBuilder.FillSummaryReport): context, results per severity and the
     results of the groups shown in the summary, each linked to the main report. -->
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
          td, th { border: 1px solid #ccc; padding: 2px 6px; text-align: left; }
        </style>
      </head>
      <body>
        <img src="files/logo.png" alt=""/>
        <table class="context">
          <xsl:for-each select="context/item[normalize-space(.) != '']">
            <tr>
              <th>
                <xsl:value-of select="@name"/>
                <xsl:if test="not(normalize-space(@name))"><xsl:value-of select="@i18n"/></xsl:if>
              </th>
              <td><xsl:value-of select="."/></td>
            </tr>
          </xsl:for-each>
        </table>
        <h2 style="color:{results/@reportcolor_toplevel}">
          <xsl:for-each select="results/severity">
            <xsl:value-of select="@name"/>: <xsl:value-of select="@count"/>
            <xsl:text> </xsl:text>
          </xsl:for-each>
        </h2>
        <table class="summary">
          <xsl:for-each select="summary/group">
            <tr>
              <th style="color:{results/@reportcolor}"><xsl:value-of select="@name"/></th>
              <xsl:for-each select="results/severity">
                <td style="color:{@reportcolor}"><xsl:value-of select="@name"/>: <xsl:value-of select="@count"/></td>
              </xsl:for-each>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
