<?xml version="1.0" encoding="utf-8"?>
<!-- Реестр платежных поручений: из набора данных REESTR (строки DOC процедуры GET_REESTR_DATA) в HTML -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:decimal-format name="ru" decimal-separator="," grouping-separator=" "/>

  <xsl:template match="/">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8"/>
        <title>Реестр платежных поручений</title>
        <style>
          table { border-collapse: collapse; font-family: Arial; font-size: 10pt; }
          th, td { border: 1px solid black; padding: 2px 4px; }
          td.sum { text-align: right; }
          span { color: blue; text-decoration: underline; cursor: pointer; }
        </style>
      </head>
      <body>
        <h3>Реестр платежных поручений</h3>
        <table>
          <tr>
            <th>№ п/п</th><th>Номер</th><th>Дата</th><th>Плательщик</th><th>Счет плательщика</th>
            <th>Получатель</th><th>Счет получателя</th><th>Сумма</th><th>Назначение платежа</th>
          </tr>
          <xsl:for-each select="REESTR/DOC">
            <tr>
              <td><xsl:value-of select="position()"/></td>
              <!-- номер открывает документ: FormPrint читает атрибуты VFPScriptParams (линк) и VFPScriptObjCode (код схемы) -->
              <td><span VFPScriptParams="{link}" VFPScriptObjCode="{obj_code}"><xsl:value-of select="number"/></span></td>
              <td><xsl:value-of select="concat(substring(date, 9, 2), '.', substring(date, 6, 2), '.', substring(date, 1, 4))"/></td>
              <td><xsl:value-of select="payer"/></td>
              <td><xsl:value-of select="payer_account"/></td>
              <td><xsl:value-of select="recipient"/></td>
              <td><xsl:value-of select="recipient_account"/></td>
              <td class="sum"><xsl:value-of select="format-number(summa, '# ##0,00', 'ru')"/></td>
              <td><xsl:value-of select="purpose"/></td>
            </tr>
          </xsl:for-each>
          <tr>
            <td colspan="7"><b>Итого документов: <xsl:value-of select="count(REESTR/DOC)"/></b></td>
            <td class="sum"><b><xsl:value-of select="format-number(sum(REESTR/DOC/summa), '# ##0,00', 'ru')"/></b></td>
            <td></td>
          </tr>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
