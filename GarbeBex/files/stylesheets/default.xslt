<?xml version="1.0" encoding="utf-8"?>
<!-- Renders a post's body: the title, its links, then the description. The add-in puts the
     description in place of $ng:description$ and its own folder in place of $ng:installpath$. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>
  <xsl:template match="item">
    <html>
      <head>
        <link rel="stylesheet" type="text/css" href="$ng:installpath$ngstyles.css"/>
      </head>
      <body>
        <div class="ngtitle"><a href="{link}"><xsl:value-of select="title"/></a></div>
        <div class="nglinks">
          <a href="{link}">Link</a>
          <xsl:if test="string(commentlink)"> | <a href="{commentlink}">Comments</a></xsl:if>
        </div>
        <div class="ngbody">$ng:description$</div>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
