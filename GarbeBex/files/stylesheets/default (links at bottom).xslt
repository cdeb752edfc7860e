<?xml version="1.0" encoding="utf-8"?>
<!-- As default.xslt, with the links below the description. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>
  <xsl:template match="item">
    <html>
      <head>
        <link rel="stylesheet" type="text/css" href="$ng:installpath$ngstyles.css"/>
      </head>
      <body>
        <div class="ngtitle"><a href="{link}"><xsl:value-of select="title"/></a></div>
        <div class="ngbody">$ng:description$</div>
        <div class="nglinks">
          <a href="{link}">Link</a>
          <xsl:if test="string(commentlink)"> | <a href="{commentlink}">Comments</a></xsl:if>
        </div>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
