<?xml version="1.0" encoding="utf-8"?>
<!-- Sub-report of a rule (024 SubReportBag): auxrpt with context, and subjects whose findings are
     texts or, with report columns, rows of columns under a header. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/auxrpt">
    <html>
      <head>
        <meta charset="utf-8"/>
        <title><xsl:value-of select="@title"/></title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          table { border-collapse: collapse; }
          td, th { border: 1px solid #ccc; padding: 2px 6px; text-align: left; vertical-align: top; }
        </style>
      </head>
      <body>
        <h1><xsl:value-of select="@title"/></h1>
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
        <xsl:for-each select="subject">
          <h2><xsl:value-of select="details"/></h2>
          <table class="subject">
            <xsl:if test="header">
              <tr>
                <xsl:for-each select="header/column"><th><xsl:value-of select="."/></th></xsl:for-each>
              </tr>
            </xsl:if>
            <xsl:for-each select="finding">
              <tr>
                <xsl:choose>
                  <xsl:when test="column">
                    <xsl:for-each select="column"><td><xsl:value-of select="."/></td></xsl:for-each>
                  </xsl:when>
                  <xsl:otherwise><td><xsl:value-of select="."/></td></xsl:otherwise>
                </xsl:choose>
              </tr>
            </xsl:for-each>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
