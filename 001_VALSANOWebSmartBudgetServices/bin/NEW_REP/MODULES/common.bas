Attribute VB_Name = "common"
' Общие функции отчетов
Public Function FormatSum(ByVal value As Double) As String
    FormatSum = Format(value, "# ##0.00")
End Function
