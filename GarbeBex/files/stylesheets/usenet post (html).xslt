<?xml version="1.0" encoding="utf-8"?>
<!-- Renders a newsgroup post whose body is HTML: sender and date, then the body. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>
  <xsl:template match="item">
    <html>
      <head>
        <link rel="stylesheet" type="text/css" href="$ng:installpath$ngstyles.css"/>
      </head>
      <body>
        <div class="ngheaders">
          <xsl:if test="string(author)">From: <xsl:value-of select="author"/><br/></xsl:if>
          <xsl:if test="string(date)">Date: <xsl:value-of select="date"/></xsl:if>
        </div>
        <div class="ngbody">$ng:description$</div>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
