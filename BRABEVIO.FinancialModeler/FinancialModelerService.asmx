<%@ WebService Language="C#" Class="BRABEVIO.FinancialModeler.FinancialModelerService" %>
