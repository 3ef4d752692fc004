<?xml version="1.0" encoding="utf-8"?>
<!-- Extension list (018 EngineContainer.ListExtensions): ev5_extensions with categories,
     subjects and checks, each with its description, id, licence key and parameters. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/ev5_extensions">
    <html>
      <head>
        <meta charset="utf-8"/>
        <title>Extensions</title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          table { border-collapse: collapse; }
          td, th { border: 1px solid #ccc; padding: 2px 6px; text-align: left; vertical-align: top; }
        </style>
      </head>
      <body>
        <xsl:for-each select="category">
          <h1><xsl:value-of select="@name"/></h1>
          <xsl:for-each select="subject">
            <h2><xsl:value-of select="@name"/></h2>
            <xsl:for-each select="check">
              <h3><xsl:value-of select="@name"/></h3>
              <p class="description"><xsl:value-of select="description"/></p>
              <p class="guid"><xsl:value-of select="guid"/> (<xsl:value-of select="lickey"/>)</p>
              <xsl:if test="parameters/param">
                <table class="parameters">
                  <xsl:for-each select="parameters/param">
                    <tr>
                      <th><xsl:value-of select="@name"/></th>
                      <td><xsl:value-of select="description_short"/></td>
                      <td><xsl:value-of select="description_long"/></td>
                    </tr>
                  </xsl:for-each>
                </table>
              </xsl:if>
            </xsl:for-each>
          </xsl:for-each>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
